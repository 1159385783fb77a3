using Autodesk.AutoCAD.AcCloudAccess;
using AcCloudFsMgd;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    /// <summary>
    /// Builds log lines and dialog details from exceptions, with cloud error fields placed before
    /// the standard exception fields.
    /// </summary>
    internal static class ErrorTools
    {
        /// <summary>
        /// Builds a list of details for an exception, including StackTrace messages.
        /// </summary>
        public static List<String> GetExceptionDetails(Exception ex)
        {
            ExceptionTextExtractor eteOuter = CreateTextExtractor(ex);
            ExceptionTextExtractor eteInner = CreateTextExtractor(ex?.InnerException);
            return BuildExceptionMessages(eteOuter, eteInner);
        }

        /// <summary>
        /// Builds a non-empty list of details for an Exception.StackTrace.
        /// </summary>
        public static List<String> GetStackTraceDetails(string stackText)
        {
            // Splits on "\n" only, so any "\r" from "\r\n" line endings stays at the end of each
            // line. Throws if stackText is null; the extractor always passes a non-null string.
            String[] stackLines = stackText.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);

            // always return a non-empty list
            List<String> details = new List<String>();
            if (stackLines.Length > 0) {
                details.AddRange(stackLines);
            } else {
                details.Add("<empty StackTrace>");
            }
            return details;
        }

        /// <summary>
        /// Logs the message and stack trace for an exception, and shows the error dialog.
        ///
        /// Caller can provide the above information as CallerFilePath, CallerLineNumber, CallerMemberName.
        /// </summary>
        public static void LogAndShowError(
            string message,
            List<String> details = null, [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // The error is logged before the dialog is shown, so it is recorded even if the dialog
            // blocks or fails.
            LogError(message, details, filePath, lineNumber, memberName);

            // Present no details if there are none. 
            // Let the AppUI decide how the error detail will be expanded.
            string etext = string.Join(separator: "\n", details ?? new List<String>());
            // MainInstruction is set to null, so the dialog shows an empty main instruction
            // instead of the default text.
            AppUI.ShowGeneralErrorDialog(
                new AppUI.GeneralErrorOptions()
                {
                    ContentText = message,
                    ExpandedText = etext,
                    MainInstruction = null
                });
        }

        /// <summary>
        /// Logs and shows an exception.
        /// This will also log any available StackTrace messages.
        /// 
        /// Caller can provide the above information as CallerFilePath, CallerLineNumber, CallerMemberName.
        /// </summary>
        public static void LogAndShowException(
            Exception ex,
            [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            ExceptionTextExtractor eteOuterEx = CreateTextExtractor(ex);
            ExceptionTextExtractor eteInnerEx = CreateTextExtractor(ex?.InnerException);

            List<String> detailsList = BuildExceptionMessages(eteOuterEx, eteInnerEx);

            // Only the outer exception's message becomes the log header; the inner message appears
            // in the details list.
            LogError(eteOuterEx.MessageText, detailsList, filePath, lineNumber, memberName);
            string detailsStr = string.Join(separator: "\n", detailsList);

            // Under most cases, we don't have new information, so use the existing message
            // Just expand the details, and let the AppUI decide how much to expand.
            AppUI.ShowGeneralErrorDialog(
                new AppUI.GeneralErrorOptions()
                {
                    ExpandedText = detailsStr,
                });
        }

        /// <summary>
        /// Logs the message and stack trace for an exception.
        ///
        /// Caller can provide the above information as CallerFilePath, CallerLineNumber, CallerMemberName.
        /// </summary>
        public static void LogError(
            string message, List<String> details = null,
            [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // Each entry is passed to the logger as a separate raw string, in the order added
            // here.
            List<String> lines = new List<string>();

            // Log the ERROR first, with any important details that would help identify the triggering message/context
            lines.Add(string.Format("[ERROR] Message: {0}", message ?? "<null Message>"));

            // Capture information about the caller
            lines.Add("---CALLER---");
            lines.Add(string.Format("File: {0}", filePath));
            lines.Add(string.Format("Line: {0}", lineNumber));
            lines.Add(string.Format("Member: {0}", memberName));

            // If more information, log that too.
            if ((details?.Count??0) > 0) {
                lines.Add("---BEGIN DETAILS---");
                lines.AddRange(details);
                lines.Add("---END DETAILS---");
            }

            CloudLogger.Instance.rawStrings(lines);
        }

        /// <summary>
        /// Logs an exception.
        /// This will also log any available StackTrace messages.
        /// 
        /// Caller can provide the above information as CallerFilePath, CallerLineNumber, CallerMemberName.
        /// </summary>
        public static void LogException(
            Exception ex,
            [CallerFilePath] string filePath = "", [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
        {
            // Inner-most exception provides deeper context and any cloud errors codes
            ExceptionTextExtractor eteOuterEx = CreateTextExtractor(ex);
            ExceptionTextExtractor eteInnerEx = CreateTextExtractor(ex?.InnerException);

            List<String> detailsList = BuildExceptionMessages(eteOuterEx, eteInnerEx);
            LogError(eteOuterEx.MessageText, detailsList, filePath, lineNumber, memberName);
        }

        /// <summary>
        /// Plain holder that lets the three cloud exception types feed a single extractor.
        /// </summary>
        private class CloudErrorContent
        {
            public string CodeText { get; set; }
            public string CodeValue { get; set; }
            public Dictionary<string, object> Data { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Extracts the code, data and message of the error carried by a cloud exception.
        /// 
        /// Each cloud error returns errorCode.Code, but the exceptions carrying them
        /// do not share a common type, so each supported exception type is checked in turn.
        /// </summary>
        private class CloudErrorTextExtractor
        {
            /// <summary>
            /// A null content keeps the "&lt;null Content ...&gt;" defaults set by the field
            /// initializers below.
            /// </summary>
            private CloudErrorTextExtractor(CloudErrorContent content)
            {
                if (content == null) {
                    // Do not set any values
                    return;
                }

                _codeText = content.CodeText ?? "<null CodeText>";
                _codeValue = content.CodeValue ?? "<null CodeValue>";

                // Data might be empty.
                if (content.Data != null) {
                    _data = content.Data;
                }

                _messageText = content.Message ?? "<null Message>";
            }

            private string _codeText = "<null Content, no CodeText>";
            private string _codeValue = "<null Content, no CodeValue>";
            private Dictionary<string, object> _data = new Dictionary<string, object>();
            private string _messageText = "<null Content, no Message>";

            public string CodeText { get { return _codeText; } }
            public string CodeValue { get { return _codeValue; } }
            public Dictionary<string, object> Data { get { return _data; } }
            public string MessageText { get { return _messageText; } }

            /// <summary>
            /// Returns null unless ex is one of the three cloud exception types and its error code
            /// object is not null. The first matching type wins.
            /// </summary>
            public static CloudErrorTextExtractor TryCreateExtractor(Exception ex)
            {
                CloudErrorContent content = null; // (if not null, and only if not null) create and return CloudErrorTextExtractor
                CloudErrorTextExtractor extractor = null;

                // If more types are introduced, implement similar "chains"

                CCFSCloudConflictResolverError resolverError = (ex as CCFSCloudConflictResolverException)?.getErrorCode();
                if (resolverError != null) {
                    content = new CloudErrorContent()
                    {
                        CodeText = resolverError.Code.ToString(),
                        CodeValue = (Convert.ToInt32(resolverError.Code)).ToString(),
                        Data = resolverError.Data,
                        Message = resolverError.Message
                    };
                } else {

                    CCFSCloudFileContextError fileContextError = (ex as CCFSCloudFileContextException)?.getErrorCode();
                    if (fileContextError != null) {
                        content = new CloudErrorContent()
                        {
                            CodeText = fileContextError.Code.ToString(),
                            CodeValue = (Convert.ToInt32(fileContextError.Code)).ToString(),
                            Data = fileContextError.Data,
                            Message = fileContextError.Message
                        };
                    } else {

                        CCFSCloudStorageError storageError = (ex as CCFSCloudStorageException)?.getErrorCode();
                        if (storageError != null) {
                            content = new CloudErrorContent()
                            {
                                CodeText = storageError.Code.ToString(),
                                CodeValue = (Convert.ToInt32(storageError.Code)).ToString(),
                                Data = storageError.Data,
                                Message = storageError.Message
                            };
                        }
                    }
                }

                if (content != null)
                {
                    extractor = new CloudErrorTextExtractor(content);
                }

                return extractor;
            }

        }

        /// <summary>
        /// Create this class to avoid adding this logic to every ex.
        /// </summary>
        private class CloudExceptionTextExtractor : ExceptionTextExtractor
        {
            /// <summary>
            /// When ex or cete is null, _cete stays null and ToList would throw; TryCreateExtractor
            /// only builds this with a non-null cete.
            /// </summary>
            private CloudExceptionTextExtractor(Exception ex, CloudErrorTextExtractor cete) : base(ex)
            {
                if (ex == null) {
                    // Do not set any values
                    return;
                }

                if (cete == null) {
                    return;
                }

                _cete = cete;
            }

            private CloudErrorTextExtractor _cete;

            public override List<string> ToList(string prefix)
            {
                // Give cloud error first, since it is higher-level.
                List<String> eteList = new List<string>();
                eteList.Add(prefix + " CLOUD ERROR:");
                eteList.Add(_cete.MessageText);

                eteList.Add(prefix + " CLOUD CODE:");
                // Written as "Name(number)", where the number is the enum value converted to int.
                eteList.Add(string.Format("{0}({1})", _cete.CodeText, _cete.CodeValue));

                // Any cloud error with Data keys will get the "key : value" added to the list.
                Dictionary<String, Object> dict = _cete.Data;
                // Keys are copied to an array first, so the loop does not enumerate the
                // dictionary's live key collection.
                String[] cloudKeys = new string[dict.Keys.Count];
                dict.Keys.CopyTo(cloudKeys, index: 0);
                foreach (String key in cloudKeys) {
                    eteList.Add(prefix + " CLOUD DATA: " + key);
                    eteList.Add(dict[key]?.ToString() ?? "<null value>");
                }

                // Cloud lines come first, followed by the standard exception lines under the same
                // prefix.
                eteList.AddRange(base.ToList(prefix));
                return eteList;
            }

            public static CloudExceptionTextExtractor TryCreateExtractor(Exception ex)
            {
                CloudErrorTextExtractor cete = CloudErrorTextExtractor.TryCreateExtractor(ex);
                if (cete == null) {
                    return null;
                }

                return new CloudExceptionTextExtractor(ex, cete);
            }
        }

        /// <summary>
        /// Create this class so that ToList can be reused on Exceptions and CloudErrors.
        /// 
        /// Create from an Exception object to allow null values.
        /// </summary>
        private class ExceptionTextExtractor
        {
            public ExceptionTextExtractor(Exception ex)
            {
                // A null exception is allowed; the fields then keep their "<null Exception ...>"
                // defaults.
                _isNull = (ex == null);
                if (!_isNull) {
                    _messageText = ex.Message ?? "<null Message>";
                    _sourceText = ex.Source ?? "<null Source>";
                    _stackText = ex.StackTrace ?? "<null StackTrace>";

                    // TargetSite is tricky to get any value from. Construct an informative string using TargetSite.Name
                    if (ex.TargetSite == null) {
                        _targetSiteText = "<null TargetSite>";
                    } else {
                        _targetSiteText = ex.TargetSite.Name ?? "<null TargetSite.Name>";
                    }

                    _typeName = ex.GetType().Name;
                }

                // Runs for a null exception as well, so ToList always has at least one stack line.
                _stackList = GetStackTraceDetails(_stackText);
            }

            private Boolean _isNull;
            private string _messageText = "<null Exception, no Message>";
            private String _sourceText = "<nul Exception, no Source>";
            private string _stackText = "<null Exception, no StackTrace>";
            private String _targetSiteText = "<null Exception, no TargetSize>";
            private String _typeName = "<null Exception, no TypeName>";
            private List<String> _stackList;

            public Boolean IsNull { get { return _isNull; } }
            public string MessageText { get { return _messageText; } }

            public virtual List<string> ToList(string prefix)
            {
                // Assemble the information which might be swapped out, by using a different prefix
                List<String> eeToList = new List<string>()
                {
                    prefix + " EXCEPTION:", MessageText,
                    prefix + " SOURCE:", _sourceText,
                    prefix + " STACK TRACE:",
                };

                eeToList.AddRange(_stackList);

                eeToList.Add(prefix + " TARGET SITE:");
                eeToList.Add(_targetSiteText);
                eeToList.Add(prefix + " TYPE:");
                eeToList.Add(_typeName);

                return eeToList;
            }
        }

        /// <summary>
        /// Pass any cloud errors in the list before standard exceptions and the StackTrace, so that
        /// information is presented with the highest importance and in a natural reading order.
        /// </summary>
        private static List<string> BuildExceptionMessages(ExceptionTextExtractor outer, ExceptionTextExtractor inner)
        {
            List<String> list = new List<string>();

            list.AddRange(outer.ToList("CAUGHT"));
            // An inner extractor built from a null exception is left out, so exceptions with no
            // inner exception log only "CAUGHT" entries.
            if (!(inner.IsNull)) {
                list.AddRange(inner.ToList("INNER"));
            }

            return list;
        }

        private static ExceptionTextExtractor CreateTextExtractor(Exception ex)
        {
            // Uses the cloud extractor when ex carries a cloud error, and falls back to the plain
            // one otherwise.
            return (CloudExceptionTextExtractor.TryCreateExtractor(ex) ?? new ExceptionTextExtractor(ex));
        }
    }
}
