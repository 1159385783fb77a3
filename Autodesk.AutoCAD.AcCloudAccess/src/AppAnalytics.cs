/*
 * Records usage analytics for drawings that are opened from or saved to cloud storage items, and
 * reports each event twice: to Mixpanel through MixpanelClient.TrackAsync on a background task,
 * and to the CIP tracker through CipUtils.WaypointReachedWithAttributes. Every event method first
 * returns unless CipUtils.Instance().IsOperational() is true. The first time, it calls
 * SendPeopleProperties, which builds the Mixpanel client that later sends rely on. It then builds
 * two matching property sets: object values for Mixpanel and string values for CIP, and the CIP
 * set is merged with fresh common properties. Values come from CCFSCloudStorageItem custom
 * properties, App mapping values, AutoCAD system variables, registry values under the product's
 * WebMobile subkey, and the drawing's block table and named objects dictionary. Initialize must
 * run first, because it fills the subscription map, records the first launch time and sets up
 * Mixpanel's global configuration.
 */
using System;
using System.IO;

using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Internal;
using AcWin = System.Windows;
using Exception = System.Exception;

using AcCloudFsMgd;
using Mixpanel;

namespace Autodesk.AutoCAD.AcCloudAccess
{
    /// <summary>
    /// One instance holds the Mixpanel client, the people-properties flag and two lookup maps. No
    /// member takes a lock. Mixpanel sends run on thread-pool tasks, and all other work runs on the
    /// caller's thread.
    /// </summary>
    public class AppAnalytics
    {
        /// <summary>
        /// Default result of GetFileFormatFromFileSDK when the name cannot be read. It is also the
        /// format that xref extensions are compared against, ignoring case, to set the non-DWG
        /// flag.
        /// </summary>
        private const string FILE_FORMAT_DWG = "DWG";
        /// <summary>
        /// Used as device type, canvas type and first sign-in platform, and it replaces an UNKNOWN
        /// origin platform in the two save events.
        /// </summary>
        private const string DESKTOP = "Desktop";
        /// <summary>
        /// Value of Platform in both the common properties and the people properties.
        /// </summary>
        private const string DESKTOP_ARX = "Desktop ARX";
        private const string LANG_ENGLISH = "en";
        /// <summary>
        /// GetConnectivity returns one of these two words, chosen by whether WSUtils reports a
        /// login.
        /// </summary>
        private const string ONLINE = "Online";
        private const string OFFLINE = "Offline";


        // Dictionary constants
        private const string ACAD_IMAGE_DICT = "ACAD_IMAGE_DICT";
        /// <summary>
        /// Together with ACAD_IMAGE_DICT above, these six names are looked up in the named objects
        /// dictionary by HasOtherAttachments. A drawing has other attachments when any of them
        /// exists and holds at least one entry.
        /// </summary>
        private const string ACAD_PDFDEFINITIONS = "ACAD_PDFDEFINITIONS";
        private const string ACAD_DWFDEFINITIONS = "ACAD_DWFDEFINITIONS";
        private const string ACAD_DGNDEFINITIONS = "ACAD_DGNDEFINITIONS";
        private const string ACAD_BIM_DEFINITIONS = "ACAD_BIM_DEFINITIONS";
        private const string ACAD_POINT_CLOUD_EX_DICT = "ACAD_POINT_CLOUD_EX_DICT";


        // Registry constants
        private const string WEBMOBILE_REGKEY = "WebMobile";
        /// <summary>
        /// The registry value names here live under the WebMobile subkey of the current user's
        /// product root key. The two _USED names are markers whose presence, not content, is
        /// tested. FIRSTLAUNCHDATE holds the timestamp text that Initialize writes.
        /// </summary>
        private const string WEBMOBAPPPACKAGEVERSION = "WebMobAppPackageVersion";
        private const string OPENFROMWEBMOBILE_USED = "OPENFROMWEBMOBILE_USED";
        private const string SAVETOWEBMOBILE_USED = "SAVETOWEBMOBILE_USED";
        private const string FIRSTLAUNCHDATE = "FIRSTLAUNCHDATE";

        /// <summary>
        /// Error Type text for each XrefStatus other than Resolved in SendXrefStatus; Unknown
        /// covers any status not matched there.
        /// </summary>
        private const string XREF_UNLOADED = "Unloaded";
        private const string XREF_UNREFERENCED = "Unreferenced";
        private const string XREF_FILENOTFOUND = "FileNotFound";
        private const string XREF_UNRESOLVED = "Unresolved";
        private const string XREF_UNKNOWN = "Unknown";

        /// <summary>
        /// Token passed to the MixpanelClient constructor in SendPeopleProperties.
        /// </summary>
        private const string MIXPANEL_TOKEN = "YOUR_MIXPANEL_TOKEN";


        /// <summary>
        /// CIP event name for the user profile record, which is sent without the common properties
        /// merged in.
        /// </summary>
        private const string CIP_EVENT_USER_PROPERTIES = "User Properties";

        /// <summary>
        /// Event names. CipSendProperties turns each into a waypoint named "WayPoint Dataflow "
        /// plus the name and a state named "State Dataflow " plus the name.
        /// </summary>
        private const string EVENT_LOGIN = "Login";
        private const string EVENT_ARX_FILE_SYSTEM_SCREEN_LOAD = "ARX File System Screen Load";
        private const string EVENT_ARX_FILE_SYSTEM_SCREEN_FAIL = "ARX File System Screen Fail";
        private const string EVENT_OPEN_DRAWING_SUCCESS = "Open Drawing Success";
        private const string EVENT_OPEN_DRAWING_FAIL = "Open Drawing Fail";
        private const string EVENT_SAVE_DRAWING_SUCCESS = "Save Drawing Success";
        private const string EVENT_SAVE_DRAWING_FAIL = "Save Drawing Fail";
        private const string EVENT_OPEN_DRAWING_CONFLICT_DIALOG_LOAD = "Open Drawing Conflict Dialog Load";
        private const string EVENT_OPEN_DRAWING_CONFLICT_USE_LOCAL_VERSION = "Open Drawing Conflict Use Local Version";
        private const string EVENT_OPEN_DRAWING_CONFLICT_USE_CLOUD_VERSION = "Open Drawing Conflict Use Cloud Version";
        private const string EVENT_SAVE_DRAWING_CONFLICT_DIALOG_LOAD = "Save Drawing Conflict Dialog Load";
        private const string EVENT_SAVE_DRAWING_CONFLICT_REPLACE = "Save Drawing Conflict Replace";
        private const string EVENT_SAVE_DRAWING_CONFLICT_SAVEAS = "Save Drawing Conflict SaveAs";
        private const string EVENT_OFFLINE_ERROR_DIALOG_LOAD = "Offline Error Dialog Load";
        private const string EVENT_XREF_LOAD_SUCCESS = "Xref Load Success";
        private const string EVENT_XREF_LOAD_FAIL = "Xref Load Fail";
        private const string EVENT_OPEN_DRAWING_RESOLVE_REFS_SUCCESS = "Open Drawing Resolve Refs Success";

        /// <summary>
        /// Property keys. The eleven keys that GetCommonProperties fills, among them DistinctId and
        /// Time, are merged into most CIP events, so an event's own dictionary must not reuse them
        /// or the merge's Add throws.
        /// </summary>
        private const string PROPERTY_DISTINCTID = "DistinctId";
        private const string PROPERTY_TIME = "Time";
        private const string PROPERTY_LOGIN_SUCCESS = "Login Success";
        private const string PROPERTY_ORIGIN_PLATFORM = "Origin Platform";
        private const string PROPERTY_USER_ID = "User Id";
        private const string PROPERTY_FILE_ID = "File Id";
        private const string PROPERTY_FILE_VERSION_ID = "File Version Id";
        private const string PROPERTY_FILE_FORMAT = "File Format";
        private const string PROPERTY_FILE_OPENED_FROM = "Opened From";
        private const string PROPERTY_FILE_SIZE = "File Size";
        private const string PROPERTY_ERROR_TYPE = "Error Type";
        private const string PROPERTY_SAVE_TYPE = "Save Type";
        private const string PROPERTY_HAS_DEPENDENCIES = "Has Dependencies";
        private const string PROPERTY_FIRST_TIME = "First Time";
        private const string PROPERTY_APP_RELEASE = "App Release";
        private const string PROPERTY_SUBSCRIPTION_TYPE = "Subscription Type";
        private const string PROPERTY_CUSTOMER_TYPE = "Customer Type";
        private const string PROPERTY_CONNECTIVITY = "Connectivity";
        private const string PROPERTY_PLATFORM = "Platform";
        private const string PROPERTY_DEVICE_LANGUAGE = "Device Language";
        private const string PROPERTY_DEVICE_TYPE = "Device Type";
        private const string PROPERTY_NAME = "Name";
        private const string MIXPANEL_PROPERTY_NAME = "$name"; // magic Mix Panel prop
        private const string PROPERTY_REGISTRATION_DATE = "Registration Date";
        private const string PROPERTY_ENTITLEMENT_LICENSE = "Entitlement License";
        private const string PROPERTY_ENTITLEMENT_MODEL = "Entitlement Model";
        private const string PROPERTY_FIRST_SIGN_IN_ARX = "First Sign In Arx";
        private const string PROPERTY_FIRST_SIGN_IN_PLATFORM = "First Sign In Platform";
        private const string PROPERTY_RETAIN_COPY = "Retain Copy";
        private const string PROPERTY_COUNTRY_CODE = "$country_code"; // magic Mix Panel prop
        private const string PROPERTY_CANVAS_TYPE = "Canvas Type";
        private const string PROPERTY_SHARDING_TYPE = "Sharding Type";

        /// <summary>
        /// Xref-related keys. Amount of Xrefs and Host Size are added to open and save events only
        /// when the drawing has at least one xref.
        /// </summary>
        private const string PROPERTY_CONTAINS_XREFS = "Contains Xrefs";
        private const string PROPERTY_CONTAINS_STYLE_REFS = "Contains Style-Refs";
        private const string PROPERTY_AMOUNT_OF_XREFS = "Amount of Xrefs";
        private const string PROPERTY_HOST_SIZE = "Host Size";
        private const string PROPERTY_ACTION_TYPE = "Action Type";
        private const string PROPERTY_PACKAGEBOX_SELECTED = "Package Checkbox Selected";
        private const string PROPERTY_XREF_ID = "Xref Id";
        private const string PROPERTY_XREF_FORMAT = "Xref Format";
        private const string PROPERTY_XREF_SIZE = "Xref Size";
        private const string PROPERTY_XREF_ORDER = "Xref Order";
        private const string PROPERTY_NON_DWG_XREFS = "Non DWG Xrefs";
        private const string PROPERTY_XREFS_RESOLVED = "Xrefs Resolved";
        private const string PROPERTY_XREFS_STARTED = "Xrefs Started";
        private const string PROPERTY_XREFS_DETECTED = "Xrefs Detected";

        /// <summary>
        /// All flag-like values are sent as text. Booleans become "True" or "False", and the save
        /// type is "New" or "Save As".
        /// </summary>
        private const string PROPERTY_VALUE_SAVETYPE_NEW = "New";
        private const string PROPERTY_VALUE_SAVETYPE_SAVEAS = "Save As";
        private const string PROPERTY_VALUE_TRUE = "True";
        private const string PROPERTY_VALUE_FALSE = "False";
        private const string PROPERTY_VALUE_OPEN = "Open";
        private const string PROPERTY_VALUE_SAVE = "Save";


        /// <summary>
        /// Prefixes that CipWaypointName and CipStateName put before an event name; Login, for
        /// example, gives "WayPoint Dataflow Login" and "State Dataflow Login".
        /// </summary>
        private const string CIP_WAYPOINT_PREFIX = "WayPoint Dataflow ";
        private const string CIP_STATE_PREFIX = "State Dataflow ";

        private const string CIP_MISSING_CHECK = "Missing CIP IsOperational check!";

        /// <summary>
        /// Keys read either through App.GetACAD360MappingValue (user info, locale, creation time,
        /// grant type) or through CCFSCloudStorageItem.GetCustomProperty (file origin, platform,
        /// version id).
        /// </summary>
        private const string FILESDK_USERID = "user_info.analytics_id";
        private const string FILESDK_LOCALE = "user_locale";
        private const string FILESDK_CREATIONTIME = "user_info.creation_time";
        private const string FILESDK_USERFIRSTNAME = "user_info.first_name";
        private const string FILESDK_USERLASTNAME = "user_info.last_name";
        private const string FILESDK_USEREMAIL = "user_info.email";
        private const string FILESDK_FILE_ORIGIN = "file_origin";
        private const string FILESDK_PLATFORM = "platform";
        private const string FILESDK_VERSION_ID = "version_id";
        private const string FILESDK_FILE_OPENED_FROM = "type";
        /// <summary>
        /// An item whose file_origin property equals SAMPLE is reported as opened from the samples
        /// folder; any other non-null item is reported as opened from the file system.
        /// </summary>
        private const string FILESDK_SAMPLE = "SAMPLE";
        private const string FILESDK_SAMPLES_FOLDER = "Internal: Samples Folder";
        private const string FILESDK_FILE_SYSTEM = "Internal: File System";
        /// <summary>
        /// RemoteId value that GetFileIsNewItem compares against to choose the New save type.
        /// </summary>
        private const string FILESDK_NEWITEM = "new_item";
        private const string FILESDK_GRANTTYPE = "user_entitlements.grant_type";
        /// <summary>
        /// Origin platform returned for a null item; both save events replace this exact text with
        /// Desktop.
        /// </summary>
        private const string FILESDK_UNKNOWN_ORIGIN_PLATFORM = "UNKNOWN";

        // subscription ids
        private const string SUBSCRIPTION_FREE = "Free";
        /// <summary>
        /// Display names that mSubscriptionTypeMap maps raw grant types to. Free is also the result
        /// when the grant type text is empty.
        /// </summary>
        private const string SUBSCRIPTION_STUDENT = "Student";
        private const string SUBSCRIPTION_FRIEND = "Autodesk Friend";
        private const string SUBSCRIPTION_BUNDLE = "Bundle";
        private const string SUBSCRIPTION_ERROR = "Error Subscription";
        private const string SUBSCRIPTION_UNDEFINED = "Undefined Subscription";
        private const string SUBSCRIPTION_TFLEX = "T-Flex";
        private const string SUBSCRIPTION_TRIAL7 = "Trial 7 Days";
        private const string SUBSCRIPTION_PROTRIAL1MONTH = "~Pro Trial 1 Month";
        private const string SUBSCRIPTION_PROTRIAL1YEAR = "~Pro Trial 1 Year";
        private const string SUBSCRIPTION_PROPLUSTRIAL1YEAR = "~Pro Plus Trial 1 Year";
        private const string SUBSCRIPTION_TRIAL90 = "Trial 90 Days - Existing Active User";
        private const string SUBSCRIPTION_TRIAL30NEW = "Trial 30 Days - New User";
        private const string SUBSCRIPTION_TRIAL30EXISTING = "Trial 30 Days - Existing User";
        private const string SUBSCRIPTION_PROMONTHLY = "Pro Monthly";
        private const string SUBSCRIPTION_PROYEARLY = "Pro Yearly";
        private const string SUBSCRIPTION_PROPLUSYEARLY = "Pro Plus Yearly";
        private const string SUBSCRIPTION_ESTORE_PRO = "EStore - Pro";
        private const string SUBSCRIPTION_ESTORE_PRO_PLUS = "EStore - Pro Plus";


        /// <summary>
        /// Created in SendPeopleProperties, not in Initialize, so MixPanelSendProperties depends on
        /// people properties having been sent first. Each event method ensures this through its
        /// SentPeopleProperties check before sending.
        /// </summary>
        private Mixpanel.MixpanelClient _mixpanelClient = null;

        /// <summary>
        /// Current UTC time formatted with the thread's current culture, so the stored first-launch
        /// text follows regional settings.
        /// </summary>
        private string GetTimeStamp()
        {
            return DateTime.UtcNow.ToString();
        }

        /// <summary>
        /// Reads the platform custom property of the cloud item; a null item gives UNKNOWN instead
        /// of a null reference.
        /// </summary>
        private string GetOriginPlatformFromFileSDK( CCFSCloudStorageItem currentItem )
        {
            if ( currentItem == null )
            {
                return FILESDK_UNKNOWN_ORIGIN_PLATFORM;
            }

            return currentItem.GetCustomProperty( FILESDK_PLATFORM );
        }


        /// <summary>
        /// True only when the item exists and its RemoteId equals new_item; this drives the New
        /// versus Save As save type.
        /// </summary>
        private bool GetFileIsNewItem( CCFSCloudStorageItem currentItem )
        {
            if ( currentItem == null )
            {
                return false;
            }

            return ( currentItem.RemoteId == FILESDK_NEWITEM );
        }


        /// <summary>
        /// RemoteId of the item, or an empty string for a null item, so File Id is always a string
        /// in the property dictionaries.
        /// </summary>
        private string GetFileIdFromFileSDK( CCFSCloudStorageItem currentItem )
        {
            if( currentItem == null )
            {
                return "";
            }

            return currentItem.RemoteId;
        }
        /// <summary>
        /// The drawing's fingerprint GUID serves as the Xref Id; a null database gives null through
        /// the ?. operator.
        /// </summary>
        private string GetFileIdFromDwg( Database db )
        {
            return db?.FingerprintGuid;
        }

        /// <summary>
        /// version_id custom property of the item, or an empty string for a null item.
        /// </summary>
        private string GetFileVersionIdFromFileSDK( CCFSCloudStorageItem currentItem )
        {
            if ( currentItem == null )
            {
                return "";
            }

            return currentItem.GetCustomProperty( FILESDK_VERSION_ID );
        }
        /// <summary>
        /// Version GUID of the drawing, or null when db is null.
        /// </summary>
        private string GetFileVersionIdFromDwg( Database db )
        {
            return db?.VersionGuid;
        }

        /// <summary>
        /// Returns the uppercased text after the last dot. For "Plan.DWG" the name is lowercased to
        /// "plan.dwg", the dot is at index 4, and "DWG" is returned. A name with no dot comes back
        /// whole in lowercase, so "readme" stays "readme". A null name throws inside the try, and
        /// the DWG default is returned.
        /// </summary>
        public string GetFileFormatFromFileSDK( string sFilename )
        {
            string sFileExt = FILE_FORMAT_DWG;
            try
            {
                sFileExt = sFilename.ToLower();
                int nIndex = sFileExt.LastIndexOf( '.' );
                // The test is > 0 and not >= 0, so a dot at position 0 is not treated as a
                // separator: ".dwg" is returned as ".dwg".
                if ( nIndex > 0 )
                {
                    sFileExt = sFileExt.Substring( nIndex + 1 );
                    sFileExt = sFileExt.ToUpper();
                }
            }
            catch ( Exception ) { }
            return sFileExt;
        }


        /// <summary>
        /// Maps the version the drawing was read from to a release label through _DwgVersions.
        /// MC0To0 and the raw value 0xfe are both replaced by DwgVersion.Current before the lookup.
        /// A version that is not in the table makes TryGetValue set sVer to null, so the result is
        /// null, not empty. db must not be null, because the first line reads it outside the try.
        /// </summary>
        private string GetFileFormatVersionFromDwg( Database db )
        {
            DwgVersion ver = db.OriginalFileVersion;
            if ( ( ver == DwgVersion.MC0To0 ) || ( ( DwgVersion ) 0xfe == ver ) )
                ver = DwgVersion.Current;

            string sVer = "";
            try
            {
                _DwgVersions.TryGetValue( ( int ) ver, out sVer );
            }
            catch ( Exception ) { }
            return sVer;
        }

        /// <summary>
        /// Chooses the Opened From value: empty for a null item, the samples folder for SAMPLE
        /// origin, and the file system otherwise. The null check must stay ahead of
        /// GetFileOriginFromFileSdk, which reads the item without a check of its own.
        /// </summary>
        private string GetFileOpenSourceFromFileSdk( CCFSCloudStorageItem currentItem )
        {
            if( currentItem == null )
            {
                return "";
            }
            if ( GetFileOriginFromFileSdk( currentItem ) == FILESDK_SAMPLE )
            {
                return FILESDK_SAMPLES_FOLDER;
            }
            return FILESDK_FILE_SYSTEM;
        }
        private string GetFileOriginFromFileSdk( CCFSCloudStorageItem currentItem )
        {
            return currentItem.GetCustomProperty( FILESDK_FILE_ORIGIN );
        }
        /// <summary>
        /// Item Size cast to int, in whatever unit the item reports, or 0 for a null item. Open
        /// events and the save-success event use this value, while SendSaveDrawingFailure uses the
        /// local file size instead.
        /// </summary>
        private int GetFileSizeFromFileSDK( CCFSCloudStorageItem currentItem )
        {
            if( currentItem == null )
            {
                return 0;
            }
            return ( int ) currentItem.Size;
        }
        /// <summary>
        /// Size of a file on disk in thousands of bytes. The long length is cast to int before the
        /// division, so 2,500,000 bytes gives 2500 and 999 bytes gives 0. FileInfo.Length throws
        /// when the file does not exist, and the calling event method then drops its event.
        /// </summary>
        private int GetFileSizeFromDwg( string sDwgFilename)
        {
            long size = new FileInfo( sDwgFilename ).Length;
            return ( int ) size / 1000;
        }

        /// <summary>
        /// Each of the user getters below reads one fixed key through App.GetACAD360MappingValue
        /// and returns the text unchanged.
        /// </summary>
        private string GetUserLocaleFromFileSDK()
        {
            return App.GetACAD360MappingValue( FILESDK_LOCALE );
        }

        private string GetUserFirstNameFromFileSDK()
        {
            return App.GetACAD360MappingValue( FILESDK_USERFIRSTNAME );
        }

        private string GetUserLastNameFromFileSDK()
        {
            return App.GetACAD360MappingValue( FILESDK_USERLASTNAME );
        }

        private string GetUserEmailFromFileSDK()
        {
            return App.GetACAD360MappingValue( FILESDK_USEREMAIL );
        }

        private string GetUserIdFromFileSDK()
        {
            return App.GetACAD360MappingValue( FILESDK_USERID );
        }

        /// <summary>
        /// Reads the ONLINEUSERID system variable as text. A null value or any exception gives an
        /// empty string.
        /// </summary>
        private string GetUserIdFromSysvar()
        {
            string sValue = "";
            try
            {
                object oValue = Application.GetSystemVariable( "ONLINEUSERID" );
                if ( oValue != null )
                {
                    sValue = Convert.ToString( oValue );
                }
            }
            catch ( Exception ) { }
            return sValue;
        }
        private string GetUserName()
        {
            return App.OnlineUsername;
        }

        /// <summary>
        /// Turns the raw grant_type into a display name. Empty text becomes Free, and a key found
        /// in mSubscriptionTypeMap is replaced, so SUBSCRIPTIONS_PRO1Y becomes Pro Yearly. Any
        /// other code passes through as it is. Lookup matches exact spelling and case, which is why
        /// SUBSCRIPTION_Pro1Y and SUBSCRIPTIONS_PRO1Y are separate entries. Until Initialize fills
        /// the map, every non-empty code passes through raw.
        /// </summary>
        private string GetUserSubscriptionTypeFromFileSDK()
        {
            string sSubType = App.GetACAD360MappingValue( FILESDK_GRANTTYPE );

            if ( sSubType.Length == 0 )
            {
                sSubType = SUBSCRIPTION_FREE;
            }
            else
            {
                string sMappedSubType;
                if ( mSubscriptionTypeMap.TryGetValue( sSubType, out sMappedSubType ) )
                {
                    sSubType = sMappedSubType;
                }
            }
            return sSubType;
        }

        private string GetUserCustomerTypeFromFileSDK()
        {
            // placeholder
            return "TBD";
        }

        /// <summary>
        /// Text form of App.Level, sent as Entitlement License in the people properties.
        /// </summary>
        private string GetUserEntitlementLicenseFromFileSDK()
        {
            return App.Level.ToString();
        }

        private string GetUserEntitlementModelFromFileSDK()
        {
            // placeholder
            return "TBD";
        }


        /// <summary>
        /// Evaluated again on every GetCommonProperties call, so each CIP event carries the login
        /// state at the moment it is sent.
        /// </summary>
        private string GetConnectivity()
        {
            return ( ( WSUtils.IsLoggedIn() ) ? ONLINE : OFFLINE );
        }


        /// <summary>
        /// Returns the FIRSTLAUNCHDATE text stored by Initialize, or an empty string when the value
        /// or the WebMobile subkey is absent.
        /// </summary>
        private string GetFirstSignInArxFromRegistry()
        {
            return GetWebMobileRegistryValue( FIRSTLAUNCHDATE );
        }

        private string GetFirstSignInPlatformFromFileSDK()
        {
            // place holder
            return DESKTOP;
        }

        /// <summary>
        /// Device Type is the fixed value Desktop, in both the common properties and the people
        /// properties.
        /// </summary>
        private string GetDeviceType()
        {
            return DESKTOP;
        }


        /// <summary>
        /// Maps the LOCALE system variable to a short language tag. The value is lowercased because
        /// mLocaleMap's keys are lowercase, so "DEU" becomes "deu" and then "de". A code not in the
        /// map, such as "xyz", is returned lowercased as it is. A null value or an exception leaves
        /// the English default.
        /// </summary>
        private string GetDeviceLanguage()
        {
            string sLang = LANG_ENGLISH;

            try
            {
                object oValue = Application.GetSystemVariable( "LOCALE" );
                if ( oValue != null )
                {
                    sLang = Convert.ToString( oValue );

                    // map the LOCALE code (e.g. "enu") to an HTTP language tag (e.g. "en")
                    sLang = sLang.ToLower();

                    string sConvertedLocale = sLang;
                    if ( mLocaleMap.ContainsKey( sLang ) &&
                         mLocaleMap.TryGetValue( sLang, out sConvertedLocale ) )
                    {
                        sLang = sConvertedLocale;
                    }
                }
            }
            catch ( Exception ) { }

            return sLang;
        }


        /// <summary>
        /// Returns True when the drawing has at least one xref or any attachment dictionary with an
        /// entry. The || operator skips HasOtherAttachments once an xref is found, so a call opens
        /// one or two read transactions.
        /// </summary>
        private string GetHasDependenciesFromDwg ( Database db)
        {
            bool bHasDependents = HasXrefs( db ) ||  HasOtherAttachments(db);
            return ( bHasDependents ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE );
        }



        /// <summary>
        /// Walks every block table record and, for each xref, sends one success or failure event
        /// numbered by its position among the xrefs, then one summary event. For example, three
        /// xrefs where the first two are Resolved and the third is FileNotFound send success with
        /// order 1 and 2, then failure with order 3 and error FileNotFound, then a summary with
        /// resolved 2 and detected 3. When no xref is resolved, no summary is sent. db must not be
        /// null, because the transaction starts outside the try.
        /// </summary>
        public void SendXrefStatus( CCFSCloudStorageItem currentItem, Database db )
        {
            if ( !CipUtils.Instance().IsOperational() )
                return;

            // These hold the current xref's data and are reused on each pass. Id, format and size
            // are reset for each xref, and sXrefError is assigned on every failure path before it
            // is sent.
            string sXrefId = "";
            string sXrefFormat = "";
            string sXrefError = "";
            int nXrefSize = 0;
            int order = 0;
            int xrefs_resolved = 0;
            bool bHasNonDWGs = false;



            // The transaction is only read from and is disposed without Commit, which aborts it,
            // so the drawing is not changed.
            using ( var t = db.TransactionManager.StartTransaction() )
            {
                using ( var nodBTbl = t.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable )
                {
                    // One try covers the whole loop. An exception, such as GetFileSizeFromDwg
                    // finding no file for an xref, ends the walk: events already sent for earlier
                    // xrefs stay sent and the summary is skipped.
                    try
                    {
                        foreach ( ObjectId id in nodBTbl )
                        {
                            using ( var nodBTblRec = t.GetObject( id, OpenMode.ForRead ) as BlockTableRecord )
                            {
                                // Any status other than NotAnXref counts, including unloaded and
                                // unresolved ones, so order and the detected count include every
                                // xref block whatever its state.
                                if ( nodBTblRec.XrefStatus != XrefStatus.NotAnXref )
                                {
                                    // order is 1-based, so the first xref found is sent with order
                                    // 1.
                                    order++;

                                    // Passing false asks for the xref database as it is now. When
                                    // it is null, id, format and size stay empty.
                                    sXrefId = "";
                                    sXrefFormat = "";
                                    nXrefSize = 0;
                                    Database xdb = nodBTblRec.GetXrefDatabase( false );
                                    if ( xdb != null )
                                    {
                                        sXrefId = GetFileIdFromDwg( xdb );
                                        sXrefFormat = GetFileFormatFromFileSDK( xdb.Filename );
                                        nXrefSize = GetFileSizeFromDwg( xdb.Filename );

                                        // The comparison ignores case. One non-DWG extension sets
                                        // the flag for the whole drawing, and an xref whose
                                        // database is null never sets it.
                                        if ( string.Compare( sXrefFormat, FILE_FORMAT_DWG, true ) != 0 )
                                            bHasNonDWGs = true;
                                    }

                                    // Resolved is the only status counted as loaded; every other
                                    // status goes to the error mapping below.
                                    if ( XrefStatus.Resolved == nodBTblRec.XrefStatus )
                                    {
                                        SendXrefLoadSuccess( currentItem, db, sXrefId, sXrefFormat, nXrefSize, order );
                                        xrefs_resolved++;
                                    }
                                    else
                                    {
                                        if ( XrefStatus.Unloaded == nodBTblRec.XrefStatus )
                                        {
                                            sXrefError = XREF_UNLOADED;
                                        }
                                        else if ( XrefStatus.Unreferenced == nodBTblRec.XrefStatus )
                                        {
                                            sXrefError = XREF_UNREFERENCED;
                                        }
                                        else if ( XrefStatus.FileNotFound == nodBTblRec.XrefStatus )
                                        {
                                            sXrefError = XREF_FILENOTFOUND;
                                        }
                                        else if ( XrefStatus.Unresolved == nodBTblRec.XrefStatus )
                                        {
                                            sXrefError = XREF_UNRESOLVED;
                                        }
                                        else
                                        {
                                            sXrefError = XREF_UNKNOWN;
                                        }

                                        SendXrefLoadFail( currentItem, db, sXrefError, sXrefId, sXrefFormat, nXrefSize, order );
                                    }
                                }
                            }
                        }

                        // order now equals the number of xrefs found, resolved or not, and is sent
                        // as the detected count.
                        if ( xrefs_resolved > 0 )
                        {
                            int xrefs_started = 1; // only send when we start
                            int xrefs_detected = order;
                            SendOpenDrawingResolveRefsSuccess( currentItem, db, bHasNonDWGs, xrefs_resolved, xrefs_started, xrefs_detected );
                        }
                    }
                    catch ( Exception ) { }
                }
            }

        }
        /// <summary>
        /// Sends Xref Load Success with the host item's id and open source plus the xref's id,
        /// format, size and order. The object dictionary keeps size and order as numbers for
        /// Mixpanel. The string dictionary holds their decimal text for CIP, which also gets the
        /// common properties merged in.
        /// </summary>
        private void SendXrefLoadSuccess( CCFSCloudStorageItem currentItem, Database db, string sXrefId, string sXrefFormat, int nXrefSize, int nXrefOrder )
        {
            if (!CipUtils.Instance().IsOperational())
                return;
            try
            {
                // People properties go first, because that call builds _mixpanelClient, which
                // MixPanelSendProperties below uses.
                if (!SentPeopleProperties)
                {
                    SendPeopleProperties();
                }
                string sFileID = GetFileIdFromFileSDK( currentItem );
                string sFileOpenSource = GetFileOpenSourceFromFileSdk( currentItem );
                string sCanvasType = GetCanvasType();
                string sShardingType = GetShardingType();

                Dictionary<string, object> dProperties = new Dictionary<string, object>
                {
                    {PROPERTY_FILE_ID, sFileID},
                    {PROPERTY_FILE_OPENED_FROM, sFileOpenSource},
                    {PROPERTY_CANVAS_TYPE, sCanvasType},
                    {PROPERTY_SHARDING_TYPE, sShardingType },
                    {PROPERTY_XREF_ID, sXrefId},
                    {PROPERTY_XREF_FORMAT, sXrefFormat },
                    {PROPERTY_XREF_SIZE, nXrefSize},
                    {PROPERTY_XREF_ORDER, nXrefOrder }
                };

                string sXrefSize = nXrefSize.ToString();
                string sXrefOrder = nXrefOrder.ToString();

                Dictionary<string, string> dProperties2 = new Dictionary<string, string>
                {
                    {PROPERTY_FILE_ID, sFileID},
                    {PROPERTY_FILE_OPENED_FROM, sFileOpenSource},
                    {PROPERTY_CANVAS_TYPE, sCanvasType},
                    {PROPERTY_SHARDING_TYPE, sShardingType },
                    {PROPERTY_XREF_ID, sXrefId},
                    {PROPERTY_XREF_FORMAT, sXrefFormat },
                    {PROPERTY_XREF_SIZE, sXrefSize},
                    {PROPERTY_XREF_ORDER, sXrefOrder }
                };
                // The Mixpanel send is queued on a background task and not awaited. The CIP send
                // runs on this thread, and an exception from it is swallowed by the catch below.
                MixPanelSendProperties( EVENT_XREF_LOAD_SUCCESS, dProperties );
                CipSendProperties(EVENT_XREF_LOAD_SUCCESS, dProperties2);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same payload as SendXrefLoadSuccess plus Error Type, which holds one of the XREF_ status
        /// names chosen in SendXrefStatus.
        /// </summary>
        private void SendXrefLoadFail( CCFSCloudStorageItem currentItem, Database db, string sError, string sXrefId, string sXrefFormat, int nXrefSize, int nXrefOrder )
        {
            if (!CipUtils.Instance().IsOperational())
                return;
            try
            {
                if (!SentPeopleProperties)
                {
                    SendPeopleProperties();
                }
                string sFileID = GetFileIdFromFileSDK( currentItem );
                string sFileOpenSource = GetFileOpenSourceFromFileSdk( currentItem );
                string sCanvasType = GetCanvasType();
                string sShardingType = GetShardingType();

                Dictionary<string, object> dProperties = new Dictionary<string, object>
                {
                        {PROPERTY_ERROR_TYPE, sError},
                        {PROPERTY_FILE_ID, sFileID},
                        {PROPERTY_FILE_OPENED_FROM, sFileOpenSource},
                        {PROPERTY_CANVAS_TYPE, sCanvasType},
                        {PROPERTY_SHARDING_TYPE, sShardingType },
                        {PROPERTY_XREF_ID, sXrefId},
                        {PROPERTY_XREF_FORMAT, sXrefFormat },
                        {PROPERTY_XREF_SIZE, nXrefSize},
                        {PROPERTY_XREF_ORDER, nXrefOrder }
                };
                string sXrefSize = nXrefSize.ToString();
                string sXrefOrder = nXrefOrder.ToString();

                Dictionary<string, string> dProperties2 = new Dictionary<string, string>
                {
                    { PROPERTY_ERROR_TYPE, sError},
                    {PROPERTY_FILE_ID, sFileID},
                    {PROPERTY_FILE_OPENED_FROM, sFileOpenSource},
                    {PROPERTY_CANVAS_TYPE, sCanvasType},
                    {PROPERTY_SHARDING_TYPE, sShardingType },
                    {PROPERTY_XREF_ID, sXrefId},
                    {PROPERTY_XREF_FORMAT, sXrefFormat },
                    {PROPERTY_XREF_SIZE, sXrefSize},
                    {PROPERTY_XREF_ORDER, sXrefOrder }
                };
                MixPanelSendProperties( EVENT_XREF_LOAD_FAIL, dProperties );
                CipSendProperties(EVENT_XREF_LOAD_FAIL, dProperties2);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Summary event, sent only after at least one xref resolved. File id, version, format,
        /// open source, origin and size come from the cloud item. currentItem.Name is read without
        /// a null check, so a null item throws here and the catch drops the event. In the CIP copy,
        /// the non-DWG flag becomes True or False and the counts become decimal text.
        /// </summary>
        private void SendOpenDrawingResolveRefsSuccess( CCFSCloudStorageItem currentItem, Database db, bool bNonDwgXrefs, int nResolvedXrefsCount, int nStartedXrefsCount, int nDetectedXrefsCount )
        {
            if (!CipUtils.Instance().IsOperational())
                return;

            try
            {
                if (!SentPeopleProperties)
                {
                    SendPeopleProperties();
                }
                string sFileID = GetFileIdFromFileSDK( currentItem );
                string sFileVersionID = GetFileVersionIdFromFileSDK( currentItem );
                string sFileFormat = GetFileFormatFromFileSDK(currentItem.Name );
                string sFileOpenSource = GetFileOpenSourceFromFileSdk( currentItem );
                string sOriginPlatform = GetOriginPlatformFromFileSDK( currentItem );
                int nFileSize = GetFileSizeFromFileSDK( currentItem );
                string sCanvasType = GetCanvasType();
                string sShardingType = GetShardingType();

                Dictionary<string, object> dProperties = new Dictionary<string, object>
                {
                    {PROPERTY_ORIGIN_PLATFORM, sOriginPlatform},
                    {PROPERTY_FILE_OPENED_FROM, sFileOpenSource},
                    {PROPERTY_FILE_ID, sFileID},
                    {PROPERTY_FILE_VERSION_ID, sFileVersionID},
                    {PROPERTY_FILE_FORMAT, sFileFormat},
                    {PROPERTY_FILE_SIZE, nFileSize},
                    {PROPERTY_CANVAS_TYPE, sCanvasType},
                    {PROPERTY_SHARDING_TYPE, sShardingType },
                    {PROPERTY_NON_DWG_XREFS, bNonDwgXrefs},
                    {PROPERTY_XREFS_RESOLVED, nResolvedXrefsCount},
                    {PROPERTY_XREFS_STARTED, nStartedXrefsCount},
                    {PROPERTY_XREFS_DETECTED, nDetectedXrefsCount}
                };

                string sFileSize = nFileSize.ToString();
                string sHasNonDWGs = ( bNonDwgXrefs ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE );
                string sResolved = nResolvedXrefsCount.ToString();
                string sStarted = nStartedXrefsCount.ToString();
                string sDetected = nDetectedXrefsCount.ToString();
                Dictionary<string, string> dProperties2 = new Dictionary<string, string>
                {
                    {PROPERTY_ORIGIN_PLATFORM, sOriginPlatform},
                    {PROPERTY_FILE_OPENED_FROM, sFileOpenSource},
                    {PROPERTY_FILE_ID, sFileID},
                    {PROPERTY_FILE_VERSION_ID, sFileVersionID},
                    {PROPERTY_FILE_FORMAT, sFileFormat},
                    {PROPERTY_FILE_SIZE, sFileSize},
                    {PROPERTY_CANVAS_TYPE, sCanvasType},
                    {PROPERTY_SHARDING_TYPE, sShardingType },
                    {PROPERTY_NON_DWG_XREFS, sHasNonDWGs},
                    {PROPERTY_XREFS_RESOLVED, sResolved},
                    {PROPERTY_XREFS_STARTED, sStarted},
                    {PROPERTY_XREFS_DETECTED, sDetected}
                };

                MixPanelSendProperties( EVENT_OPEN_DRAWING_RESOLVE_REFS_SUCCESS, dProperties );
                // Passing true matches the default, so common properties are merged in as for the
                // other events.
                CipSendProperties(EVENT_OPEN_DRAWING_RESOLVE_REFS_SUCCESS, dProperties2, true);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Counts block table records whose XrefStatus is not NotAnXref. An exception while
        /// iterating is caught and the count reached so far is returned; if the second of three
        /// xref records fails to open, the result is 1.
        /// </summary>
        private int XrefCount( Database db )
        {
            int count = 0;

            using ( var t = db.TransactionManager.StartTransaction() )
            {
                using ( var nodBTbl = t.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable )
                {
                    try
                    {
                        foreach ( ObjectId id in nodBTbl )
                        {
                            using ( var nodBTblRec = t.GetObject( id, OpenMode.ForRead ) as BlockTableRecord )
                            {
                                if ( nodBTblRec.XrefStatus != XrefStatus.NotAnXref )
                                {
                                    count++;
                                }
                            }
                        }
                    }
                    catch ( Exception ) { }
                }
            }
            return count;
        }
        /// <summary>
        /// Same walk as XrefCount, but it stops after the first xref. The break sits at the top of
        /// the loop, so it takes effect when the next record comes up.
        /// </summary>
        private bool HasXrefs( Database db )
        {
            bool bHasXrefs = false;

            using ( var t = db.TransactionManager.StartTransaction() )
            {
                using ( var nodBTbl = t.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable )
                {
                    try
                    {
                        foreach ( ObjectId id in nodBTbl )
                        {
                            if (bHasXrefs)
                                break;

                            using ( var nodBTblRec = t.GetObject( id, OpenMode.ForRead ) as BlockTableRecord )
                            {
                                if ( nodBTblRec.XrefStatus != XrefStatus.NotAnXref )
                                {
                                    bHasXrefs = true;
                                }
                            }
                        }
                    }
                    catch ( Exception ) { }
                }
            }
            return bHasXrefs;
        }

        /// <summary>
        /// Counts the entries of the named subdictionary of nodDict, and a missing name gives 0. If
        /// the entry is not a dictionary, the as-cast yields null, foreach throws
        /// NullReferenceException, and since that is a SystemException the result is 0. Exceptions
        /// not derived from SystemException reach the caller.
        /// </summary>
        private int DictionaryChildrenCount( Transaction t, DBDictionary nodDict, string sDictName )
        {
            int dictChildrenCount = 0;
            try
            {
                if ( nodDict.Contains( sDictName ) )
                {
                    ObjectId dictId = nodDict.GetAt( sDictName );
                    using ( var nodSubDict = t.GetObject( dictId, OpenMode.ForRead ) as DBDictionary )
                    {
                        foreach ( DBDictionaryEntry _ in nodSubDict )
                        {
                            dictChildrenCount++;
                        }
                    }
                }
            }
            catch ( SystemException ) { }
            return dictChildrenCount;
        }


        /// <summary>
        /// Same lookup as DictionaryChildrenCount, but it stops at the first entry instead of
        /// walking the whole subdictionary. Missing or non-dictionary entries give false by the
        /// same rules.
        /// </summary>
        private bool DictionaryHasChildren(Transaction t, DBDictionary nodDict, string sDictName)
        {
            bool bHasChildren = false;
            try
            {
                if ( nodDict.Contains( sDictName ) )
                {
                    ObjectId dictId = nodDict.GetAt( sDictName );
                    using ( var nodSubDict = t.GetObject( dictId, OpenMode.ForRead ) as DBDictionary )
                    {
                        foreach ( DBDictionaryEntry _ in nodSubDict )
                        {
                            bHasChildren = true;
                            break;
                        }
                    }
                }
            }
            catch ( SystemException ) { }
            return bHasChildren;
        }


        /// <summary>
        /// Checks the six attachment dictionaries inside one read transaction. The
        /// non-short-circuit | lets all six lookups run even after one is found, and the result is
        /// true if any of them holds an entry.
        /// </summary>
        private bool HasOtherAttachments( Database db )
        {
            bool bHasOtherAttachments = false;

            using ( var t = db.TransactionManager.StartTransaction() )
            {
                using ( var nodNamedObjs = t.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead) as DBDictionary )
                {
                    bool bHasImages = DictionaryHasChildren( t, nodNamedObjs, ACAD_IMAGE_DICT );
                    bool bHasPDFs = DictionaryHasChildren( t, nodNamedObjs, ACAD_PDFDEFINITIONS );
                    bool bHasDWFs = DictionaryHasChildren( t, nodNamedObjs, ACAD_DWFDEFINITIONS );
                    bool bHasDGNs = DictionaryHasChildren( t, nodNamedObjs, ACAD_DGNDEFINITIONS );
                    bool bHasBIMs = DictionaryHasChildren( t, nodNamedObjs, ACAD_BIM_DEFINITIONS );
                    bool bHasPointClouds = DictionaryHasChildren( t, nodNamedObjs, ACAD_POINT_CLOUD_EX_DICT );
                    bHasOtherAttachments = bHasImages | bHasPDFs | bHasDWFs | bHasDGNs | bHasBIMs | bHasPointClouds;
                }
            }

            return bHasOtherAttachments;
        }

        /// <summary>
        /// creation_time holds whole seconds since 1970-01-01, and this turns it into a local
        /// date-time string. For example, "86400" gives 1970-01-02 00:00. ToLocalTime treats that
        /// Unspecified-kind value as UTC, then the result is shifted to local time and formatted
        /// with the current culture. Text that is not an int32 number throws and is caught, and the
        /// raw text already stored in sDate is returned.
        /// </summary>
        private string GetRegistrationDateFromFileSdk()
        {
            string sDate = "";
            try
            {
                sDate = App.GetACAD360MappingValue( FILESDK_CREATIONTIME );
                if ( sDate.Length > 0 )
                {
                    Int32 seconds = Convert.ToInt32( sDate );
                    var epochTime = new System.DateTime( 1970, 1, 1 ).AddSeconds( seconds );
                    epochTime = epochTime.ToLocalTime();
                    sDate = epochTime.ToString();
                }
            }
            catch ( Exception ) { }

            return sDate;
        }


        /// <summary>
        /// Opens the WebMobile subkey of the product root key read-only and reports whether the
        /// named value exists; its data is never read. The product key is closed first, and a
        /// missing WebMobile subkey gives false.
        /// </summary>
        private bool HasWebMobileRegistryValue( string sValueName  )
        {
            string sProductName = HostApplicationServices.Current.MachineRegistryProductRootKey;
            var productKey = Autodesk.AutoCAD.Runtime.Registry.CurrentUser.OpenSubKey( sProductName );
            var webMobileKey = productKey.OpenSubKey( WEBMOBILE_REGKEY );
            productKey.Close();
            if ( webMobileKey == null )
            {
                return false;
            }
            bool bHasValue = false;
            if ( webMobileKey.GetValue( sValueName ) != null )
            {
                bHasValue = true;
            }
            webMobileKey.Close();
            return bHasValue;
        }


        /// <summary>
        /// Reads a WebMobile value as text through Convert.ToString. A missing subkey or value
        /// gives an empty string.
        /// </summary>
        private string GetWebMobileRegistryValue( string sValueName )
        {
            string sValue = "";

            string sProductName = HostApplicationServices.Current.MachineRegistryProductRootKey;
            var webMobileKey = Autodesk.AutoCAD.Runtime.Registry.CurrentUser.OpenSubKey( sProductName ).OpenSubKey( WEBMOBILE_REGKEY );

            if ( webMobileKey != null )
            {
                var oValue = webMobileKey.GetValue( sValueName );
                if ( oValue != null )
                {
                    sValue = Convert.ToString( oValue );
                }
            }

            return sValue;
        }


        /// <summary>
        /// Writes an integer value under WebMobile, opened for writing. The subkey is not created:
        /// when it does not exist, nothing is written and false is returned. The screen events
        /// write 1 here as their first-use marker.
        /// </summary>
        private bool AddWebMobileRegistryValue( string sValueName, int nValueData )
        {
            string sProductName = HostApplicationServices.Current.MachineRegistryProductRootKey;
            var webMobileKey = Autodesk.AutoCAD.Runtime.Registry.CurrentUser.OpenSubKey( sProductName ).OpenSubKey( WEBMOBILE_REGKEY, true );
            if ( webMobileKey == null )
            {
                return false;
            }
            webMobileKey.SetValue( sValueName, nValueData );
            webMobileKey.Close();

            return true;
        }
        /// <summary>
        /// String overload, used by Initialize for the first-launch timestamp. The same rule
        /// applies: a missing WebMobile subkey means no write and a false result.
        /// </summary>
        private bool AddWebMobileRegistryValue( string sValueName, string sValue )
        {
            string sProductName = HostApplicationServices.Current.MachineRegistryProductRootKey;
            var webMobileKey = Autodesk.AutoCAD.Runtime.Registry.CurrentUser.OpenSubKey( sProductName ).OpenSubKey( WEBMOBILE_REGKEY, true );
            if ( webMobileKey == null )
            {
                return false;
            }
            webMobileKey.SetValue( sValueName, sValue );
            webMobileKey.Close();

            return true;
        }

        /// <summary>
        /// Presence of the marker value means an open screen has been reported before for this
        /// user; the save variant below works the same way for save screens.
        /// </summary>
        private bool HasUsedOpenFromWebMobile()
        {
            return HasWebMobileRegistryValue( OPENFROMWEBMOBILE_USED );
        }
        private bool HasUsedSaveToWebMobile()
        {
            return HasWebMobileRegistryValue( SAVETOWEBMOBILE_USED );
        }


        /// <summary>
        /// Lets Initialize write the first-launch time only once. If the WebMobile subkey is absent
        /// the write fails, so every Initialize tries again.
        /// </summary>
        private bool HasFirstLaunchDate()
        {
            return HasWebMobileRegistryValue( FIRSTLAUNCHDATE );
        }

        /// <summary>
        /// App Release value: the WebMobAppPackageVersion value as text, or empty when it or the
        /// subkey is missing.
        /// </summary>
        private string GetWebMobileAppVersion()
        {
            string sVer = "";

            string sProductName = HostApplicationServices.Current.MachineRegistryProductRootKey;
            var productKey = Autodesk.AutoCAD.Runtime.Registry.CurrentUser.OpenSubKey( sProductName );
            var webMobileKey = productKey.OpenSubKey( WEBMOBILE_REGKEY, true );
            productKey.Close();
            if ( webMobileKey != null )
            {
                var oVer = webMobileKey.GetValue( WEBMOBAPPPACKAGEVERSION );
                if ( oVer != null )
                {
                    sVer = Convert.ToString( oVer );
                }
                webMobileKey.Close();
            }

            return sVer;
        }

        /// <summary>
        /// Two-letter region of the current thread culture, so an English (United States) culture
        /// gives "US". Any exception from RegionInfo gives an empty string.
        /// </summary>
        private string GetCountryCode()
        {
            string sCountry = "";
            try
            {
                RegionInfo region = new RegionInfo(Thread.CurrentThread.CurrentCulture.LCID);
                sCountry = region.TwoLetterISORegionName;
            }
            catch ( Exception ) { }

            return sCountry;
        }

        /// <summary>
        /// Builds a new dictionary on each call, so connectivity and Time reflect the moment of the
        /// event. DistinctId and User Id both carry the same user id. CipSendProperties adds the
        /// event's own keys to this dictionary, so those keys must differ from these eleven.
        /// </summary>
        private Dictionary<string, string> GetCommonProperties()
        {
            // use current values
            string sUserID = GetUserIdFromFileSDK();
            string sWebmobileVersion = GetWebMobileAppVersion();
            string sSubscriptionType = GetUserSubscriptionTypeFromFileSDK();
            string sCustomerType = GetUserCustomerTypeFromFileSDK();
            string sConnectivity = GetConnectivity();
            string sDeviceType = GetDeviceType();
            string sDevicelanguage = GetDeviceLanguage();
            string sPlatForm = DESKTOP_ARX;
            string sCountry = GetCountryCode();

            Dictionary<string, string> dProperties = new Dictionary<string, string>()
            {
                {PROPERTY_DISTINCTID, sUserID},
                {PROPERTY_USER_ID, sUserID},
                {PROPERTY_APP_RELEASE, sWebmobileVersion},
                {PROPERTY_SUBSCRIPTION_TYPE, sSubscriptionType},
                {PROPERTY_CUSTOMER_TYPE, sCustomerType},
                {PROPERTY_CONNECTIVITY, sConnectivity},
                {PROPERTY_PLATFORM, sPlatForm},
                {PROPERTY_DEVICE_LANGUAGE, sDevicelanguage},
                {PROPERTY_DEVICE_TYPE, sDeviceType},
                {PROPERTY_COUNTRY_CODE, sCountry},
                {PROPERTY_TIME, DateTime.UtcNow.ToString()}
            };

            return dProperties;
        }



        /// <summary>
        /// Must run before any event is sent. It records the first launch time when absent, fills
        /// mSubscriptionTypeMap, clears SentPeopleProperties and sets up Mixpanel. The map is
        /// filled with Add, which throws on a duplicate key, so a second call on the same instance
        /// throws at the first map entry; call it once per instance. It returns true whenever it
        /// completes.
        /// </summary>
        public bool Initialize()
        {
            if ( ! HasFirstLaunchDate() )
            {
                string timeStamp = GetTimeStamp();
                AddWebMobileRegistryValue( FIRSTLAUNCHDATE, timeStamp );
            }

            // add subscription ID mapping
            // None
            mSubscriptionTypeMap.Add( "None",  SUBSCRIPTION_FREE);

            // Single seat Trial subscriptions
            mSubscriptionTypeMap.Add( "TRIAL_MIP_IOS_7_DAYS",  SUBSCRIPTION_TRIAL7 );
            mSubscriptionTypeMap.Add( "TRIAL_MIP_FREE_NEW_AND_7_DAYS",  SUBSCRIPTION_TRIAL7 );
            mSubscriptionTypeMap.Add( "TRIAL_MIP_MANUAL_IOS_7_DAYS",  SUBSCRIPTION_TRIAL7 );
            mSubscriptionTypeMap.Add( "TRIAL_MOVE_SIGNUP_EXP_AND",  SUBSCRIPTION_TRIAL7 );
            mSubscriptionTypeMap.Add( "TRIAL_MIP_MANUAL_WIN_7_DAYS",  SUBSCRIPTION_TRIAL7 );
            mSubscriptionTypeMap.Add( "TRIAL_MIP_MANUAL_AND_7_DAYS",  SUBSCRIPTION_TRIAL7 );

            // Education User subscriptions
            mSubscriptionTypeMap.Add( "ADSK_GRANTED_USERS_AUTODESK_EDUCATION_BUNDLE",  SUBSCRIPTION_STUDENT );
            mSubscriptionTypeMap.Add( "ADSK_GRANTED_USERS_AUTODESK_EDUCATION",  SUBSCRIPTION_STUDENT );

            // Monthly  subscriptions
            mSubscriptionTypeMap.Add( "SUBSCRIPTIONS_PRO1MONTH",  SUBSCRIPTION_PROMONTHLY );
            mSubscriptionTypeMap.Add( "SUBSCRIPTIONS_PRO1MO",  SUBSCRIPTION_PROMONTHLY);
            mSubscriptionTypeMap.Add("SUBSCRIPTIONS_PREMIUM1MOSUB",  SUBSCRIPTION_PROMONTHLY );

            // Yearly subscriptions
            mSubscriptionTypeMap.Add( "SUBSCRIPTIONS_PRO1YEAR",  SUBSCRIPTION_PROYEARLY );
            mSubscriptionTypeMap.Add( "SUBSCRIPTIONS_PRO1Y",  SUBSCRIPTION_PROYEARLY );
            mSubscriptionTypeMap.Add("SUBSCRIPTION_Pro1Y",  SUBSCRIPTION_PROYEARLY);
            mSubscriptionTypeMap.Add("SUBSCRIPTIONS_PREMIUM1YEARSUB",  SUBSCRIPTION_PROYEARLY );

            // Bundle Annual subscriptions
            mSubscriptionTypeMap.Add( "ADSK_GRANTED_USERS_AUTOCAD_BUNDLE",  SUBSCRIPTION_BUNDLE );
            mSubscriptionTypeMap.Add( "autocad_bundle",  SUBSCRIPTION_BUNDLE );

            // Yearly Plus subscriptions
            mSubscriptionTypeMap.Add( "SUBSCRIPTIONS_PROPLUS1YEAR",  SUBSCRIPTION_PROPLUSYEARLY);
            mSubscriptionTypeMap.Add("SUBSCRIPTIONS_PROPLUS1Y",  SUBSCRIPTION_PROPLUSYEARLY);
            mSubscriptionTypeMap.Add( "SUBSCRIPTION_ProPlus1Y",  SUBSCRIPTION_PROPLUSYEARLY);
            mSubscriptionTypeMap.Add("SUBSCRIPTIONS_ULTIMATE1YEARSUB",  SUBSCRIPTION_PROPLUSYEARLY );

            // TFLEX
            mSubscriptionTypeMap.Add("ADSK_GRANTED_USERS_AUTODESK_TFLEX",  SUBSCRIPTION_TFLEX );

            // eStore Subscriptions
            mSubscriptionTypeMap.Add("ADSK_GRANTED_USERS_AUTODESK_ESTORE_PRO_PLUS_PURCHASE",  SUBSCRIPTION_ESTORE_PRO_PLUS);
            mSubscriptionTypeMap.Add("ADSK_GRANTED_USERS_AUTODESK_ESTORE_PRO_PURCHASE",  SUBSCRIPTION_ESTORE_PRO );

            // Friend, Error and Pro Trial Subscriptions
            mSubscriptionTypeMap.Add( "ADSK_GRANTED_USERS_ADSK_FRIEND",  SUBSCRIPTION_FRIEND );
            mSubscriptionTypeMap.Add("ADSK_GRANTED_USERS_SUBSCRIPTION_ERR",  SUBSCRIPTION_ERROR );
            mSubscriptionTypeMap.Add( "SUBSCRIPTIONS_PROTRIAL1MO",  SUBSCRIPTION_PROTRIAL1MONTH );
            mSubscriptionTypeMap.Add( "SUBSCRIPTIONS_PROTRIAL1Y",  SUBSCRIPTION_PROTRIAL1YEAR );
            mSubscriptionTypeMap.Add( "SUBSCRIPTIONS_PROPLUSTRIAL1Y",  SUBSCRIPTION_PROPLUSTRIAL1YEAR );

            // Special Trial subscriptions
            mSubscriptionTypeMap.Add("TRIAL_MIP_ACTIVE_WIN",  SUBSCRIPTION_TRIAL90 );
            mSubscriptionTypeMap.Add( "TRIAL_MIP_FREE_NEW_WIN",  SUBSCRIPTION_TRIAL30NEW );
            mSubscriptionTypeMap.Add( "TRIAL_MIP_FREE_OLD_WIN",  SUBSCRIPTION_TRIAL30EXISTING );
            // These trial codes, like the three after them, are reported as Undefined Subscription
            // instead of passing through raw.
            mSubscriptionTypeMap.Add("TRIAL_MIP_FREE_NEW_EXPERIMENT_30_DAYS",  SUBSCRIPTION_UNDEFINED);
            mSubscriptionTypeMap.Add( "TRIAL_MIP_ACTIVE_ANDROID", SUBSCRIPTION_UNDEFINED);
            mSubscriptionTypeMap.Add( "TRIAL_EXP_IOS_7_DAYS",  SUBSCRIPTION_UNDEFINED );
            mSubscriptionTypeMap.Add( "TRIAL_MIP_FREE_NEW_IOS",  SUBSCRIPTION_UNDEFINED );
            mSubscriptionTypeMap.Add("TRIAL_MIP_FREE_OLD_ANDROID",  SUBSCRIPTION_UNDEFINED);
            mSubscriptionTypeMap.Add( "TRIAL_MIP_FREE_NEW_ANDROID", SUBSCRIPTION_UNDEFINED);
            mSubscriptionTypeMap.Add( "TRIAL_MIP_FREE_OLD_IOS",  SUBSCRIPTION_UNDEFINED );
            mSubscriptionTypeMap.Add( "TRIAL_MIP_FREE_NEW_EXPERIMENT_7_DAYS",  SUBSCRIPTION_UNDEFINED );
            mSubscriptionTypeMap.Add( "TRIAL_MIP_ACTIVE_IOS",  SUBSCRIPTION_UNDEFINED );
            mSubscriptionTypeMap.Add("TRIAL_MIP_FREE_NEW_EXPERIMENT_14_DAYS",  SUBSCRIPTION_UNDEFINED);
            mSubscriptionTypeMap.Add("TRIAL_EXP_EXTENDED_IOS_2_DAYS", SUBSCRIPTION_UNDEFINED);

            // Bogus subscriptions
            mSubscriptionTypeMap.Add( "ADSK_GRANTED_USERS_MAIN",  SUBSCRIPTION_UNDEFINED );
            mSubscriptionTypeMap.Add( "ADSK_GRANTED_USERS_MAIN MIGRATION GRANT",  SUBSCRIPTION_UNDEFINED );
            mSubscriptionTypeMap.Add( "ADSK_GRANTED_USERS_MAIN CANCELLED MIGRATED",  SUBSCRIPTION_UNDEFINED);

            // Clearing the flag makes the next event send people properties again and build a new
            // Mixpanel client.
            SentPeopleProperties = false;

            MixPanelSetUp();

            return true;
        }
        /// <summary>
        /// Empty body. It is installed as the Mixpanel error logger, so errors reported by the
        /// library are discarded.
        /// </summary>
        private void MixPanelLogErrors( string sMessage, Exception ex)
        {

        }
        /// <summary>
        /// Acts only while no client exists. Reset puts the library's global configuration back to
        /// defaults before the error logger is set, and a SystemException from either step is
        /// ignored.
        /// </summary>
        private void MixPanelSetUp()
        {
            if ( _mixpanelClient == null )
            {
                try
                {
                    MixpanelConfig.Global.Reset();
                    MixpanelConfig.Global.ErrorLogFn = MixPanelLogErrors;
                }
                catch ( SystemException ) { }
            }
        }

        /// <summary>
        /// Queues TrackAsync on the thread pool and discards the task, so the caller never waits
        /// and an exception inside the task is not seen here. It relies on the _mixpanelClient
        /// built in SendPeopleProperties.
        /// </summary>
        private void MixPanelSendProperties(string sEventName, object properties)
        {
            _ = Task.Run(async () => { await _mixpanelClient.TrackAsync(sEventName, properties); });
        }


        private string CipWaypointName(string sSuffix)
        {
            return CIP_WAYPOINT_PREFIX + sSuffix;
        }

        private string CipStateName(string sSuffix)
        {
            return CIP_STATE_PREFIX + sSuffix;
        }

        /// <summary>
        /// Merges the common properties, unless bAddCommon is false, with the event's own
        /// properties and reports them as one CIP waypoint. Add throws ArgumentException when an
        /// event key equals a common key such as Time, and the event methods' catch then drops the
        /// event. The merged entries are copied into a new dictionary, trackerProperties, which is
        /// what the tracker receives.
        /// </summary>
        private void CipSendProperties(string sEventName, Dictionary<string,string> properties, bool bAddCommon = true )
        {
            Dictionary<string, string> dCombinedProperties = null;
            if ( bAddCommon )
            {
                dCombinedProperties = GetCommonProperties();
            }
            else
            {
                dCombinedProperties = new Dictionary<string, string>();
            }

            foreach ( var item in properties )
            {
                dCombinedProperties.Add( item.Key, item.Value );
            }

            string sWaypointName = CipWaypointName( sEventName );
            string sStateName = CipStateName( sEventName );
            Dictionary<string, string> trackerProperties = new Dictionary<string, string>();
            foreach (var property in dCombinedProperties)
            {
                trackerProperties.Add( property.Key, property.Value );
            }
            CipUtils.Instance().WaypointReachedWithAttributes( sWaypointName, sStateName, trackerProperties );
        }



        /// <summary>
        /// False after Initialize. It is set to true only at the end of a successful
        /// SendPeopleProperties, so a failure there makes the next event try again.
        /// </summary>
        private bool SentPeopleProperties { get; set; }

        /// <summary>
        /// Builds the Mixpanel client, then sends the user profile. Mixpanel gets set-once fields
        /// and a union of device type and platform lists on background tasks. CIP gets the same
        /// data as a User Properties event without common properties. Only SystemException is
        /// caught here; other exceptions reach the calling event method's catch and also leave the
        /// flag false.
        /// </summary>
        private void SendPeopleProperties()
        {
            try
            {
                Dictionary<string, string> dCommonProps = GetCommonProperties();
                // The client is built on every call of this method, with the token and the common
                // properties of this moment as constructor arguments.
                _mixpanelClient = new MixpanelClient( MIXPANEL_TOKEN, null, dCommonProps );
                string sUserID = GetUserIdFromFileSDK();
                string sUserName = GetUserName();
                string sSubscriptionType = GetUserSubscriptionTypeFromFileSDK();
                string sRegistrationDate = GetRegistrationDateFromFileSdk();
                string sEntitlementLicense = GetUserEntitlementLicenseFromFileSDK();
                string sDeviceType = GetDeviceType();
                string sPlatForm = DESKTOP_ARX;
                string sFirstSignInArX = GetFirstSignInArxFromRegistry();
                string sFirstSignInPlatform = GetFirstSignInPlatformFromFileSDK();


                Dictionary<string, string> dProperties = new Dictionary<string, string>()
                {
                    {PROPERTY_DISTINCTID, sUserID},
                    {PROPERTY_USER_ID, sUserID},
                    {PROPERTY_NAME, sUserName},
                    {PROPERTY_PLATFORM, sPlatForm},
                    {PROPERTY_DEVICE_TYPE, sDeviceType},
                    {PROPERTY_REGISTRATION_DATE, sRegistrationDate},
                    {PROPERTY_SUBSCRIPTION_TYPE, sSubscriptionType},
                    {PROPERTY_ENTITLEMENT_LICENSE, sEntitlementLicense},
                    {PROPERTY_FIRST_SIGN_IN_ARX, sFirstSignInArX},
                    {PROPERTY_FIRST_SIGN_IN_PLATFORM, sFirstSignInPlatform}
                };

                // The Mixpanel copy leaves out Platform and Device Type, which go through the
                // union below, and carries the name under the $name key instead of Name.
                Dictionary<string, string> propertiesForMixPanel = new Dictionary<string, string>()
                {
                    {PROPERTY_DISTINCTID, sUserID},
                    {PROPERTY_USER_ID, sUserID},
                    {MIXPANEL_PROPERTY_NAME, sUserName},
                    {PROPERTY_REGISTRATION_DATE, sRegistrationDate},
                    {PROPERTY_SUBSCRIPTION_TYPE, sSubscriptionType},
                    {PROPERTY_ENTITLEMENT_LICENSE, sEntitlementLicense},
                    {PROPERTY_FIRST_SIGN_IN_ARX, sFirstSignInArX},
                    {PROPERTY_FIRST_SIGN_IN_PLATFORM, sFirstSignInPlatform}
                };
                // The union call takes list values, so device type and platform are each wrapped
                // in a one-item list.
                List<string> deviceType = new List<string>();
                deviceType.Add( sDeviceType );
                List<string> platform = new List<string>();
                platform.Add( sPlatForm );
                Dictionary<string, object> propertiesToUnion = new Dictionary<string, object>()
                {
                    {PROPERTY_DEVICE_TYPE, deviceType},
                    {PROPERTY_PLATFORM, platform},
                };

                // PeopleSetOnceAsync writes fields only where the profile lacks them, and
                // PeopleUnionAsync adds list items not yet present. Neither task is awaited.
                _ = Task.Run(async () => { await _mixpanelClient.PeopleSetOnceAsync( propertiesForMixPanel ); });
                _ = Task.Run(async () => { await _mixpanelClient.PeopleUnionAsync( propertiesToUnion ); });

                // false keeps the common properties out, so CIP receives exactly the ten profile
                // fields.
                CipSendProperties( CIP_EVENT_USER_PROPERTIES, dProperties, false );
                SentPeopleProperties = true;
            }
            catch ( SystemException ) { }
        }

        /// <summary>
        /// Reports a login attempt. Login Success is True or False from bSuccess, and it is the
        /// only property besides the common ones.
        /// </summary>
        public void SendLoginSuccess( bool bSuccess )
        {
            if (!CipUtils.Instance().IsOperational())
                return;

            try
            {
                if (!SentPeopleProperties)
                {
                    SendPeopleProperties();
                }
                string sLoginSuccess = ( bSuccess ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE );

                Dictionary<string, object> dProperties = new Dictionary<string, object>
                {
                    {PROPERTY_LOGIN_SUCCESS, sLoginSuccess},
                };

                Dictionary<string, string> dProperties2 = new Dictionary<string, string>
                {
                    {PROPERTY_LOGIN_SUCCESS, sLoginSuccess},
                };

                MixPanelSendProperties( EVENT_LOGIN, dProperties );
                CipSendProperties(EVENT_LOGIN, dProperties2);
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Reports an opened drawing with data from the cloud item and from the drawing.
        /// currentItem.Name and db.Filename are read without null checks, and GetFileSizeFromDwg
        /// needs the local file to exist; any of these throwing drops the event. For two xrefs and
        /// a host file of 2,500,000 bytes, Mixpanel gets Amount of Xrefs 2 and Host Size 2500 as
        /// numbers, and CIP gets "2" and "2500".
        /// </summary>
        public void SendOpenDrawingSuccess( CCFSCloudStorageItem currentItem, Database db )
        {
            if (!CipUtils.Instance().IsOperational())
                return;

            try
            {
                if (!SentPeopleProperties)
                {
                    SendPeopleProperties();
                }
                string sFileID = GetFileIdFromFileSDK( currentItem );
                string sFileVersionID = GetFileVersionIdFromFileSDK( currentItem );
                string sFileFormat = GetFileFormatFromFileSDK(currentItem.Name );
                string sFileOpenSource = GetFileOpenSourceFromFileSdk( currentItem );
                string sOriginPlatform = GetOriginPlatformFromFileSDK( currentItem );
                int nFileSize = GetFileSizeFromFileSDK( currentItem );
                string sCanvasType = GetCanvasType();
                string sShardingType = GetShardingType();

                int nXrefCount = XrefCount( db );
                string sHasXrefs = (nXrefCount > 0 ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE );


                string sHasStyleRefs = ( HasStyleRefs( db ) ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE ) ;

                // Computed even when there are no xrefs, so a missing local file drops the event
                // in that case too.
                int nHostFileSize = GetFileSizeFromDwg( db.Filename );

                Dictionary<string, object> dProperties = new Dictionary<string, object>
                {
                    {PROPERTY_ORIGIN_PLATFORM, sOriginPlatform},
                    {PROPERTY_FILE_ID, sFileID},
                    {PROPERTY_FILE_VERSION_ID, sFileVersionID},
                    {PROPERTY_FILE_FORMAT, sFileFormat},
                    {PROPERTY_FILE_OPENED_FROM, sFileOpenSource},
                    {PROPERTY_FILE_SIZE, nFileSize},
                    {PROPERTY_CANVAS_TYPE, sCanvasType},
                    {PROPERTY_SHARDING_TYPE, sShardingType },
                    {PROPERTY_CONTAINS_XREFS, sHasXrefs },
                    {PROPERTY_CONTAINS_STYLE_REFS, sHasStyleRefs },
                };
                // The two xref-only keys are added to both dictionaries under the same condition,
                // so Mixpanel and CIP see the same set of keys.
                if (nXrefCount > 0)
                {
                    dProperties.Add( PROPERTY_AMOUNT_OF_XREFS, nXrefCount );
                    dProperties.Add( PROPERTY_HOST_SIZE, nHostFileSize );
                }

                string sFileSize = nFileSize.ToString();
                string sXrefCount = nXrefCount.ToString();
                string sHostSize = nHostFileSize.ToString();

                Dictionary<string, string> dProperties2 = new Dictionary<string, string>
                {
                    {PROPERTY_ORIGIN_PLATFORM, sOriginPlatform},
                    {PROPERTY_FILE_ID, sFileID},
                    {PROPERTY_FILE_VERSION_ID, sFileVersionID},
                    {PROPERTY_FILE_FORMAT, sFileFormat},
                    {PROPERTY_FILE_OPENED_FROM, sFileOpenSource},
                    {PROPERTY_FILE_SIZE, sFileSize},
                    {PROPERTY_CANVAS_TYPE, sCanvasType},
                    {PROPERTY_SHARDING_TYPE, sShardingType },
                    {PROPERTY_CONTAINS_XREFS, sHasXrefs },
                    {PROPERTY_CONTAINS_STYLE_REFS, sHasStyleRefs },
                };
                if ( nXrefCount > 0 )
                {
                    dProperties2.Add( PROPERTY_AMOUNT_OF_XREFS, sXrefCount );
                    dProperties2.Add( PROPERTY_HOST_SIZE, sHostSize );
                }


                MixPanelSendProperties( EVENT_OPEN_DRAWING_SUCCESS, dProperties );
                CipSendProperties(EVENT_OPEN_DRAWING_SUCCESS, dProperties2);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same data as SendOpenDrawingSuccess without Canvas Type and Sharding Type, plus Error
        /// Type taken from the ErrorStatus. The same null and missing-file rules apply, so a
        /// failure reading the drawing drops this event as well.
        /// </summary>
        public void SendOpenDrawingFailure( string sFilename, CCFSCloudStorageItem currentItem, Database db, ErrorStatus es )
        {
            if (!CipUtils.Instance().IsOperational())
                return;

            try
            {
                if ( !SentPeopleProperties )
                {
                    SendPeopleProperties();
                }

                string sOriginPlatform = GetOriginPlatformFromFileSDK( currentItem );
                string sFileID = GetFileIdFromFileSDK( currentItem );
                string sFileVersionID = GetFileVersionIdFromFileSDK( currentItem );
                string sFileFormat = GetFileFormatFromFileSDK(currentItem.Name );
                string sFileOpenSource = GetFileOpenSourceFromFileSdk( currentItem );
                int nFileSize = GetFileSizeFromFileSDK( currentItem );
                // The enum member's name as text, not its number.
                string sErrorType = es.ToString();

                int nXrefCount = XrefCount( db );
                string sHasXrefs = ( nXrefCount > 0 ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE );

                string sHasStyleRefs = ( HasStyleRefs( db ) ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE );

                int nHostFileSize = GetFileSizeFromDwg( db.Filename );

                Dictionary<string, object> dProperties = new Dictionary<string, object>
                {
                    {PROPERTY_ORIGIN_PLATFORM, sOriginPlatform},
                    {PROPERTY_FILE_ID, sFileID},
                    {PROPERTY_FILE_VERSION_ID, sFileVersionID},
                    {PROPERTY_FILE_FORMAT, sFileFormat},
                    {PROPERTY_FILE_OPENED_FROM, sFileOpenSource},
                    {PROPERTY_FILE_SIZE, nFileSize},
                    {PROPERTY_ERROR_TYPE, sErrorType},
                    {PROPERTY_CONTAINS_XREFS, sHasXrefs },
                    {PROPERTY_CONTAINS_STYLE_REFS, sHasStyleRefs },
                };
                if ( nXrefCount > 0 )
                {
                    dProperties.Add( PROPERTY_AMOUNT_OF_XREFS, nXrefCount );
                    dProperties.Add( PROPERTY_HOST_SIZE, nHostFileSize );
                }


                string sFileSize = nFileSize.ToString();
                string sXrefCount = nXrefCount.ToString();
                string sHostSize = nHostFileSize.ToString();
                Dictionary<string, string> dProperties2 = new Dictionary<string, string>
                {
                    {PROPERTY_ORIGIN_PLATFORM, sOriginPlatform},
                    {PROPERTY_FILE_ID, sFileID},
                    { PROPERTY_FILE_VERSION_ID, sFileVersionID},
                    {PROPERTY_FILE_FORMAT, sFileFormat},
                    {PROPERTY_FILE_OPENED_FROM, sFileOpenSource},
                    {PROPERTY_FILE_SIZE, sFileSize},
                    {PROPERTY_ERROR_TYPE, sErrorType},
                    {PROPERTY_CONTAINS_XREFS, sHasXrefs },
                    {PROPERTY_CONTAINS_STYLE_REFS, sHasStyleRefs },
                };
                if ( nXrefCount > 0 )
                {
                    dProperties2.Add( PROPERTY_AMOUNT_OF_XREFS, sXrefCount );
                    dProperties2.Add( PROPERTY_HOST_SIZE, sHostSize );
                }

                MixPanelSendProperties( EVENT_OPEN_DRAWING_FAIL, dProperties );
                CipSendProperties(EVENT_OPEN_DRAWING_FAIL, dProperties2);
            }
            catch (Exception) { }
        }


        /// <summary>
        /// Reports that the open screen (bIsOpen true) or the save screen was shown, and returns
        /// whether this was the first time for this user. First use is detected by the missing
        /// OPENFROMWEBMOBILE_USED or SAVETOWEBMOBILE_USED marker, which is then written. If the
        /// write fails because the WebMobile subkey is missing, every call reports a first time.
        /// When CIP is not operational, it reports nothing and returns false.
        /// </summary>
        public bool SendFileSystemScreenLoaded( bool bIsOpen )
        {
            if (!CipUtils.Instance().IsOperational())
                return false;

            bool bIsFirstTime = false;

            try
            {
                if (!SentPeopleProperties)
                {
                    SendPeopleProperties();
                }

                if ( bIsOpen )
                {
                    if ( !HasUsedOpenFromWebMobile() )
                    {
                        bIsFirstTime = true;
                        AddWebMobileRegistryValue( OPENFROMWEBMOBILE_USED, 1 );
                    }
                }
                else
                {
                    if ( !HasUsedSaveToWebMobile() )
                    {
                        bIsFirstTime = true;
                        AddWebMobileRegistryValue( SAVETOWEBMOBILE_USED, 1 );
                    }
                }

                Dictionary<string, object> dProperties = new Dictionary<string, object>
                {
                    {PROPERTY_FIRST_TIME, (bIsFirstTime ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE)},
                    {PROPERTY_ACTION_TYPE, (bIsOpen ? PROPERTY_VALUE_OPEN : PROPERTY_VALUE_SAVE )},
                };


                Dictionary<string, string> dProperties2 = new Dictionary<string, string>
                {
                    {PROPERTY_FIRST_TIME, bIsFirstTime ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE},
                    {PROPERTY_ACTION_TYPE, bIsOpen ? PROPERTY_VALUE_OPEN : PROPERTY_VALUE_SAVE },
                };

                MixPanelSendProperties( EVENT_ARX_FILE_SYSTEM_SCREEN_LOAD, dProperties );
                CipSendProperties(EVENT_ARX_FILE_SYSTEM_SCREEN_LOAD, dProperties2);
            }
            catch (Exception) { }

            // If an exception is caught after the marker check, the first-time result found so far
            // is still returned.
            return bIsFirstTime;
        }

        /// <summary>
        /// Uses the same markers as SendFileSystemScreenLoaded, so a failed screen also uses up the
        /// first-time state, and a later successful load reports First Time False. sError is sent
        /// unchanged as Error Type.
        /// </summary>
        public void SendFileSystemScreenFailed( bool bIsOpen, string sError )
        {
            if (!CipUtils.Instance().IsOperational())
                return;

            bool bIsFirstTime = false;

            try
            {
                if (!SentPeopleProperties)
                {
                    SendPeopleProperties();
                }

                if ( bIsOpen )
                {
                    if ( !HasUsedOpenFromWebMobile() )
                    {
                        bIsFirstTime = true;
                        AddWebMobileRegistryValue( OPENFROMWEBMOBILE_USED, 1 );
                    }
                }
                else
                {
                    if ( !HasUsedSaveToWebMobile() )
                    {
                        bIsFirstTime = true;
                        AddWebMobileRegistryValue( SAVETOWEBMOBILE_USED, 1 );
                    }
                }

                Dictionary<string, object> dProperties = new Dictionary<string, object>
                {
                    {PROPERTY_FIRST_TIME, (bIsFirstTime ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE)},
                    {PROPERTY_ACTION_TYPE, (bIsOpen ? PROPERTY_VALUE_OPEN : PROPERTY_VALUE_SAVE )},
                    { PROPERTY_ERROR_TYPE, sError},
                };

                Dictionary<string, string> dProperties2 = new Dictionary<string, string>
                {
                    {PROPERTY_FIRST_TIME, bIsFirstTime ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE},
                    {PROPERTY_ACTION_TYPE, bIsOpen ? PROPERTY_VALUE_OPEN : PROPERTY_VALUE_SAVE },
                    { PROPERTY_ERROR_TYPE, sError},
                };
                MixPanelSendProperties( EVENT_ARX_FILE_SYSTEM_SCREEN_FAIL, dProperties );
                CipSendProperties(EVENT_ARX_FILE_SYSTEM_SCREEN_FAIL, dProperties2);
            }
            catch (Exception) { }
        }



        /// <summary>
        /// Reports a saved drawing. File Size comes from the cloud item, and Host Size comes from
        /// the local file in thousands of bytes. Has Dependencies also counts entries in the six
        /// attachment dictionaries, while Contains Xrefs covers only xrefs. bPackageBoxChecked is
        /// sent as True or False.
        /// </summary>
        public void SendSaveDrawingSuccess( CCFSCloudStorageItem currentItem, Database db, bool bPackageBoxChecked )
        {
            if (!CipUtils.Instance().IsOperational())
                return;
            try
            {
                if (!SentPeopleProperties)
                {
                    SendPeopleProperties();
                }
                string sOriginPlatform = GetOriginPlatformFromFileSDK( currentItem );
                // Only the exact text UNKNOWN is replaced; any other platform value, empty
                // included, is sent as it is.
                if ( FILESDK_UNKNOWN_ORIGIN_PLATFORM == sOriginPlatform )
                {
                    sOriginPlatform = DESKTOP;
                }
                string sFileID = GetFileIdFromFileSDK( currentItem );
                string sFileVersionID = GetFileVersionIdFromFileSDK( currentItem );
                string sFileFormat = GetFileFormatFromFileSDK(currentItem.Name );
                int nFileSize = GetFileSizeFromFileSDK( currentItem );
                string sHasDependencies = GetHasDependenciesFromDwg( db );
                string sNewSave = (GetFileIsNewItem(currentItem) ? PROPERTY_VALUE_SAVETYPE_NEW : PROPERTY_VALUE_SAVETYPE_SAVEAS );

                int nXrefCount = XrefCount( db );
                string sHasXrefs = ( nXrefCount > 0 ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE );

                string sHasStyleRefs = ( HasStyleRefs( db ) ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE );

                int nHostFileSize = GetFileSizeFromDwg( db.Filename );
                string sPackageBoxChecked = ( bPackageBoxChecked ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE );

                Dictionary<string, object> dProperties = new Dictionary<string, object>
                {
                    {PROPERTY_ORIGIN_PLATFORM, sOriginPlatform},
                    {PROPERTY_FILE_ID, sFileID},
                    {PROPERTY_FILE_VERSION_ID, sFileVersionID},
                    {PROPERTY_FILE_FORMAT, sFileFormat},
                    {PROPERTY_FILE_SIZE, nFileSize},
                    {PROPERTY_HAS_DEPENDENCIES, sHasDependencies},
                    {PROPERTY_SAVE_TYPE, sNewSave},
                    {PROPERTY_CONTAINS_XREFS, sHasXrefs },
                    {PROPERTY_CONTAINS_STYLE_REFS, sHasStyleRefs },
                    {PROPERTY_PACKAGEBOX_SELECTED, sPackageBoxChecked },
                };
                if ( nXrefCount > 0 )
                {
                    dProperties.Add( PROPERTY_AMOUNT_OF_XREFS, nXrefCount );
                    dProperties.Add( PROPERTY_HOST_SIZE, nHostFileSize );
                }


                string sFileSize = nFileSize.ToString();
                string sXrefCount = nXrefCount.ToString();
                string sHostSize = nHostFileSize.ToString();

                Dictionary<string, string> dProperties2 = new Dictionary<string, string>
                {
                    {PROPERTY_ORIGIN_PLATFORM, sOriginPlatform},
                    {PROPERTY_FILE_ID, sFileID},
                    {PROPERTY_FILE_VERSION_ID, sFileVersionID},
                    {PROPERTY_FILE_FORMAT, sFileFormat},
                    {PROPERTY_FILE_SIZE, sFileSize},
                    {PROPERTY_HAS_DEPENDENCIES, sHasDependencies},
                    {PROPERTY_SAVE_TYPE, sNewSave},
                    {PROPERTY_CONTAINS_XREFS, sHasXrefs },
                    {PROPERTY_CONTAINS_STYLE_REFS, sHasStyleRefs },
                    {PROPERTY_PACKAGEBOX_SELECTED, sPackageBoxChecked },
                };
                if ( nXrefCount > 0 )
                {
                    dProperties2.Add( PROPERTY_AMOUNT_OF_XREFS, sXrefCount );
                    dProperties2.Add( PROPERTY_HOST_SIZE, sHostSize );
                }


                MixPanelSendProperties( EVENT_SAVE_DRAWING_SUCCESS, dProperties );
                CipSendProperties(EVENT_SAVE_DRAWING_SUCCESS, dProperties2);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Same payload as SendSaveDrawingSuccess plus Error Type, except that File Size is read
        /// from the local file through GetFileSizeFromDwg, in thousands of bytes, so it equals Host
        /// Size.
        /// </summary>
        public void SendSaveDrawingFailure( CCFSCloudStorageItem currentItem, Database db, bool bPackageBoxChecked, string sError )
        {
            if (!CipUtils.Instance().IsOperational())
                return;

            try
            {
                if (!SentPeopleProperties)
                {
                    SendPeopleProperties();
                }
                string sOriginPlatform = GetOriginPlatformFromFileSDK( currentItem );
                if ( FILESDK_UNKNOWN_ORIGIN_PLATFORM == sOriginPlatform )
                {
                    sOriginPlatform = DESKTOP;
                }
                string sFileID = GetFileIdFromFileSDK( currentItem );
                string sFileVersionID = GetFileVersionIdFromFileSDK( currentItem );
                string sFileFormat = GetFileFormatFromFileSDK(currentItem.Name );
                int nFileSize = GetFileSizeFromDwg( db.Filename );
                string sNewSave = (GetFileIsNewItem(currentItem) ? PROPERTY_VALUE_SAVETYPE_NEW : PROPERTY_VALUE_SAVETYPE_SAVEAS );
                string sHasDependencies = GetHasDependenciesFromDwg( db );

                int nXrefCount = XrefCount( db );
                string sHasXrefs = ( nXrefCount > 0 ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE  );

                string sHasStyleRefs = ( HasStyleRefs( db ) ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE  );

                int nHostFileSize = GetFileSizeFromDwg( db.Filename );
                string sPackageBoxChecked = ( bPackageBoxChecked ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE );

                Dictionary<string, object> dProperties = new Dictionary<string, object>
                {
                    {PROPERTY_ORIGIN_PLATFORM, sOriginPlatform},
                    {PROPERTY_FILE_ID, sFileID},
                    { PROPERTY_FILE_VERSION_ID, sFileVersionID},
                    {PROPERTY_FILE_FORMAT, sFileFormat},
                    {PROPERTY_FILE_SIZE, nFileSize},
                    {PROPERTY_HAS_DEPENDENCIES, sHasDependencies},
                    {PROPERTY_SAVE_TYPE, sNewSave},
                    {PROPERTY_ERROR_TYPE, sError},
                    {PROPERTY_CONTAINS_XREFS, sHasXrefs },
                    {PROPERTY_CONTAINS_STYLE_REFS, sHasStyleRefs },
                    {PROPERTY_PACKAGEBOX_SELECTED, sPackageBoxChecked },
                };
                if ( nXrefCount > 0 )
                {
                    dProperties.Add( PROPERTY_AMOUNT_OF_XREFS, nXrefCount );
                    dProperties.Add( PROPERTY_HOST_SIZE, nHostFileSize );
                }

                string sFileSize = nFileSize.ToString();
                string sXrefCount = nXrefCount.ToString();
                string sHostSize = nHostFileSize.ToString();

                Dictionary<string, string> dProperties2 = new Dictionary<string, string>
                {
                    {PROPERTY_ORIGIN_PLATFORM, sOriginPlatform},
                    {PROPERTY_FILE_ID, sFileID},
                    {PROPERTY_FILE_VERSION_ID, sFileVersionID},
                    {PROPERTY_FILE_FORMAT, sFileFormat},
                    {PROPERTY_FILE_SIZE, sFileSize},
                    {PROPERTY_HAS_DEPENDENCIES, sHasDependencies},
                    {PROPERTY_SAVE_TYPE, sNewSave},
                    {PROPERTY_ERROR_TYPE, sError},
                    {PROPERTY_CONTAINS_XREFS, sHasXrefs },
                    {PROPERTY_CONTAINS_STYLE_REFS, sHasStyleRefs },
                    {PROPERTY_PACKAGEBOX_SELECTED, sPackageBoxChecked },
                };
                if ( nXrefCount > 0 )
                {
                    dProperties2.Add( PROPERTY_AMOUNT_OF_XREFS, sXrefCount );
                    dProperties2.Add( PROPERTY_HOST_SIZE, sHostSize );
                }

                MixPanelSendProperties( EVENT_SAVE_DRAWING_FAIL, dProperties );
                CipSendProperties(EVENT_SAVE_DRAWING_FAIL, dProperties2);
            }
            catch (Exception) { }
        }



        /// <summary>
        /// Shared body of the conflict and offline dialog events. File Id is always sent, and File
        /// Format only when sFileFormat is not null. SendOfflineErrorDialogLoad passes null, so its
        /// events carry File Id plus, on the CIP side, the common properties.
        /// </summary>
        private void SendCommonFileIdEvent( string sEvent, string sFileID, string sFileFormat )
        {
            if (!CipUtils.Instance().IsOperational())
                return;
            try
            {
                if ( !SentPeopleProperties )
                {
                    SendPeopleProperties();
                }
                Dictionary<string, object> dProperties = new Dictionary<string, object>
                {
                    {PROPERTY_FILE_ID, sFileID }
                };
                if( sFileFormat != null)
                    dProperties.Add( PROPERTY_FILE_FORMAT, sFileFormat );


                Dictionary<string, string> dProperties2 = new Dictionary<string, string>
                {
                    {PROPERTY_FILE_ID, sFileID }
                };
                if (sFileFormat != null)
                    dProperties2.Add(PROPERTY_FILE_FORMAT, sFileFormat);

                MixPanelSendProperties( sEvent, dProperties );
                CipSendProperties(sEvent, dProperties2);
            }
            catch (Exception) { }
        }

        public void SendOpenDrawingConflictDialogLoad( string sFileID, string sFileFormat )
        {
            // Forwards to the shared file-id event with the open-conflict dialog name.
            SendCommonFileIdEvent( EVENT_OPEN_DRAWING_CONFLICT_DIALOG_LOAD, sFileID, sFileFormat );
        }


        /// <summary>
        /// Like SendCommonFileIdEvent, but File Format is always present, even when null, and
        /// Retain Copy carries True or False from bValue.
        /// </summary>
        private void SendCommonFileIdRetainCopyEvent( string sEvent, string sFileID, string sFileFormat, bool bValue )
        {
            if (!CipUtils.Instance().IsOperational())
                return;

            try
            {
                if ( !SentPeopleProperties )
                {
                    SendPeopleProperties();
                }
                Dictionary<string, object> dProperties = new Dictionary<string, object>
                {
                    {PROPERTY_FILE_ID, sFileID},
                    {PROPERTY_FILE_FORMAT, sFileFormat},
                    {PROPERTY_RETAIN_COPY, (bValue ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE)},
                };

                Dictionary<string, string> dProperties2 = new Dictionary<string, string>
                {
                    {PROPERTY_FILE_ID, sFileID},
                    {PROPERTY_FILE_FORMAT, sFileFormat},
                    {PROPERTY_RETAIN_COPY, (bValue ? PROPERTY_VALUE_TRUE : PROPERTY_VALUE_FALSE)},
                };

                MixPanelSendProperties( sEvent, dProperties );
                CipSendProperties(sEvent, dProperties2);
            }
            catch (Exception) { }
        }

        public void SendOpenDrawingConflictUseLocalVersion( string sFileID, string sFileFormat, bool bRetainCopy )
        {
            // Forwards to the retain-copy event with the local-version event name.
            SendCommonFileIdRetainCopyEvent( EVENT_OPEN_DRAWING_CONFLICT_USE_LOCAL_VERSION, sFileID, sFileFormat, bRetainCopy );
        }

        public void SendOpenDrawingConflictUseCloudVersion( string sFileID, string sFileFormat, bool bRetainCopy )
        {
            // Forwards to the retain-copy event with the cloud-version event name.
            SendCommonFileIdRetainCopyEvent( EVENT_OPEN_DRAWING_CONFLICT_USE_CLOUD_VERSION, sFileID, sFileFormat, bRetainCopy );
        }

        public void SendSaveDrawingConflictDialogLoad( string sFileID, string sFileFormat )
        {
            // The dialog-load, replace and save-as events below all go through
            // SendCommonFileIdEvent with their own names and the same two arguments.
            SendCommonFileIdEvent( EVENT_SAVE_DRAWING_CONFLICT_DIALOG_LOAD, sFileID, sFileFormat );
        }

        public void SendSaveDrawingConflictReplace( string sFileID, string sFileFormat )
        {
            SendCommonFileIdEvent( EVENT_SAVE_DRAWING_CONFLICT_REPLACE, sFileID, sFileFormat );
        }

        public void SendSaveDrawingConflictSaveAs( string sFileID, string sFileFormat )
        {
            SendCommonFileIdEvent( EVENT_SAVE_DRAWING_CONFLICT_SAVEAS, sFileID, sFileFormat );
        }

        public void SendOfflineErrorDialogLoad( string sFileID )
        {
            // null for the format makes SendCommonFileIdEvent leave File Format out entirely.
            SendCommonFileIdEvent( EVENT_OFFLINE_ERROR_DIALOG_LOAD, sFileID, null );
        }




        // CIP stuff
        string GetCanvasType()
        {
            // Canvas Type has the fixed value Desktop in the xref, summary and open-success
            // events.
            return DESKTOP;
        }
        string GetShardingType()
        {
            // Sharding Type has this fixed value in the same events as Canvas Type.
            return "No Sharding";
        }
        // Style Refs stuff
        private bool HasStyleRefs( Database db )
        {
            // Always false, so every Contains Style-Refs property reads False.
            return false;
        }


        /// <summary>
        /// Keys are the lowercase form of the LOCALE system variable, and values are short language
        /// tags. GetDeviceLanguage lowercases before the lookup, and codes missing here pass
        /// through unchanged.
        /// </summary>
        private SortedDictionary<string, string> mLocaleMap = new SortedDictionary<string, string>()
        {
                    { "chs", "zh-Hans" },
                    { "cht", "zh-Hant" },
                    { "csy", "cs" },
                    { "deu", "de" },
                    { "enu", "en" },
                    { "esp", "es" },
                    { "fra", "fr" },
                    { "hun", "hu" },
                    { "ita", "it" },
                    { "jpn", "ja" },
                    { "kor", "ko" },
                    { "plk", "pl" },
                    { "ptb", "pt" },
                    { "rus", "ru" }
        };


        /// <summary>
        /// Keyed by the integer value of DwgVersion so that GetFileFormatVersionFromDwg can look up
        /// the cast enum. Any version not listed yields null from TryGetValue.
        /// </summary>
        private Dictionary<int, string> _DwgVersions = new Dictionary<int, string>() {
            {(int) DwgVersion.AC1009, "R12"},
            {(int) DwgVersion.AC1012, "R13"},
            {(int) DwgVersion.AC1014, "R14"},
            {(int) DwgVersion.AC1015, "2000"},
            {(int) DwgVersion.AC1800, "2004"},
            {(int) DwgVersion.AC1021, "2007"},
            {(int) DwgVersion.AC1024, "2010"},
            {(int) DwgVersion.AC1027, "2013"},
            {(int) DwgVersion.AC1032, "2018"}
        };
        /// <summary>
        /// Maps raw grant_type codes to display names. It stays empty until Initialize fills it,
        /// and keys match only with exact spelling and case.
        /// </summary>
        private SortedDictionary<string, string> mSubscriptionTypeMap = new SortedDictionary<string, string>();
    }
}
