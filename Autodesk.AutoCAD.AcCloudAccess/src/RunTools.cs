/*
 * Runs a synchronous or asynchronous action and turns any exception into a user dialog instead of
 * letting it reach the caller. Storage errors whose internal code equals DownloadFileTimeoutCode
 * get a dedicated timeout dialog; all other exceptions go to the shared log-and-show path.
 */
using System;
using System.Threading.Tasks;
using AcCloudFsMgd;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    internal static class RunTools
    {
        private const long DownloadFileTimeoutCode = 9;

        public static void RunAction(Action action)
        {
            try
            {
                action.Invoke();
            }
            catch (CCFSCloudStorageException ex)
            {
                // Convert.ToInt64 turns a null InternalCode entry into 0, which takes the generic
                // path. An entry that cannot be converted throws from inside the catch and leaves
                // the method.
                if (Convert.ToInt64(ex.getErrorCode().Data["InternalCode"]) == DownloadFileTimeoutCode)
                {
                    AppUI.ShowGeneralErrorDialog(new AppUI.GeneralErrorOptions()
                    {
                        ContentText = LocalResources.IDS_TimeoutError_Content,
                        MainInstruction = LocalResources.IDS_TimeoutError_MainInstruction,
                        WindowTitle = LocalResources.IDS_TimeoutError_WindowTitle
                    });
                }
                else
                {
                    ErrorTools.LogAndShowException(ex);
                }
            }
            catch (Exception ex)
            {
                ErrorTools.LogAndShowException(ex);
            }
        }

        public async static Task RunActionAsync(Func<Task> action)
        {
            try
            {
                // Awaiting here means faults inside the returned task reach the handlers below,
                // not only those thrown before the task is returned. Callers see normal completion
                // after an error was shown.
                await action.Invoke();
            }
            catch (CCFSCloudStorageException ex)
            {
                if (Convert.ToInt64(ex.getErrorCode().Data["InternalCode"]) == DownloadFileTimeoutCode)
                {
                    AppUI.ShowGeneralErrorDialog(new AppUI.GeneralErrorOptions()
                    {
                        ContentText = LocalResources.IDS_TimeoutError_Content,
                        MainInstruction = LocalResources.IDS_TimeoutError_MainInstruction,
                        WindowTitle = LocalResources.IDS_TimeoutError_WindowTitle
                    });
                }
                else
                {
                    ErrorTools.LogAndShowException(ex);
                }
            }
            catch (Exception ex)
            {
                ErrorTools.LogAndShowException(ex);
            }
        }
    }
}
