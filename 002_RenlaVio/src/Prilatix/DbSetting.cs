/*
 * Stores key-value settings in the local SQLite database, one row per setting, with the row id
 * taken from the Id enum and the value kept as a string. The enum gives global values small
 * numbers, while lists and dialogs get blocks of a thousand that hold their sort, column, search
 * and filter entries. The web-socket sync switch shows the pattern: a caller casts an Id member to
 * int, saves a DbSetting with a string value, and later reads it back by the same id, treating a
 * missing row as the default.
 */
using SQLite;

namespace Prilatix
{
    public class DbSetting : IDatabaseObject
    {
        /// <summary>
        /// The numeric values are the stored primary keys, so changing a member's number detaches
        /// any setting already saved under the old number. Renaming or reordering members has no
        /// effect on stored data, because only the number is written.
        /// </summary>
        public enum Id
        {
            // non-search settings
            GlobalSyncTime = 0,
            /// <summary>
            /// Global entries use 0 to 39, well below the first list block at 1000, so new global
            /// ids can be added without reaching list settings.
            /// </summary>
            GlobalSettings = 1,
            GlobalAppUser = 2,
            GlobalEnums = 3,
            GlobalTags = 4,
            GlobalSettingsHash = 5,
            GlobalConnectors = 6,
            GlobalCustomFieldsReq = 7,
            GlobalCustomFieldsCus = 8,
            GlobalCustomFieldsCnt = 9,
            GlobalCustomFieldsCtr = 10,
            GlobalAcl = 11,
            GlobalVisibilityHash = 12,
            GlobalRenlaVioUUID = 13,
            GlobalCdeskBrowserTabs = 14,
            GlobalAdminId = 15,
            GlobalAdminCompanyId = 16,
            GlobalCdeskDesktopTabs = 17,
            GlobalWebsocketServer = 18,
            GlobalUserFolders = 19,
            GlobalMsgDialogSize = 20,
            GlobalLogo = 21,
            GlobalTheme = 22,
            GlobalPerPage = 23,
            GlobalAutoExpandDesc = 24,
            GlobalDatePickerStyle = 25,
            GlobalServiceReportTemplates = 26,
            GlobalCmdbTablePreset = 27,
            GlobalCalendarScope = 28,
            GlobalCustomFieldsFill = 29,
            GlobalSyncOffset = 30,
            GlobalShouldFullSync = 31,
            /// <summary>
            /// Read and written through DisableWSSync and IsDisableWSSync below.
            /// </summary>
            GlobalDisableWSSync = 32,
            GlobalMdeviceVersion = 33,
            GlobalShowTabHeaders = 34,
            GlobalAssignedCompanies = 35,
            GlobalFullSyncVersion = 36,
            GlobalSharedGS = 37,
            GlobalSyncPerPage = 38,
            GlobalSyncReceived = 39,

            //package requests
            RequestFilterScope = 1000,
            RequestSortOrder = 1001,
            RequestSortBy = 1002,
            RequestSearchTitle = 1003,
            RequestSearchNum = 1004,
            RequestSearchCompany = 1005,
            RequestSearchSolver = 1006,
            RequestFilterEnteredByMe = 1007,
            RequestFilterNoCompletionDate = 1008,
            RequestSelectedColumns = 1009,
            RequestSearchDesc = 1010,
            RequestPrioritizeMine = 1011,
            RequestFilterWTasks = 1012,
            RequestFilterWOTasks = 1013,
            RequestSearchTag = 1014,
            RequestSearchCustomer = 1015,

            //packages companies
            CompanySortOrder = 2000,
            CompanySortBy = 2001,
            CompanySearchName = 2002,
            CompanySearchCity = 2003,
            CompanySelectedCols = 2004,
            CompanySearchCustomer = 2005,
            CompanySearchTel = 2006,
            CompanySearchEmail = 2006,
            CompanySearchStreet = 2007,
            CompanySearchPsc = 2008,
            CompanySearchCountry = 2009,
            CompanySearchAlias = 2010,

            //packages contacts
            ContactSortOrder = 3000,
            ContactSortBy = 3001,
            ContactSearchName = 3002,
            ContactSearchCompany = 3003,
            ContactSelectedCols = 3004,

            //packages contracts
            ContractSortOrder = 4000,
            ContractSortBy = 4001,
            ContractSearchName = 4002,
            ContractSearchCompany = 4003,
            ContractSearchNum = 4004,
            ContractSelectedCols = 4005,

            //tasks
            TaskSortOrder = 5000,
            TaskSortBy = 5001,
            TaskSearchName = 5002,
            TaskSearchNumber = 5003,
            TaskSearchCompany = 5004,
            TaskSelectedCols = 5005,


            //packages history
            HistorySortOrder = 6000,
            HistorySortBy = 6001,
            HistorySearchName = 6002,
            HistoryUser = 6003,
            HistorSelectedCols = 6004,

            //packages fill
            FillSortOrder = 7000,
            FillSortBy = 7001,
            FillSearchName = 7002,
            FillSearchCompany = 7003,
            FillFilterSolver = 7004,
            FillFilterGroupByDay = 7005,
            FillFilterType = 7006,
            FillSelectedCols = 7007,
            FillFilterDate = 7008,

            // packages mails
            PushSortOrder = 8000,
            PushSortBy = 8001,
            PushSearchCompany = 8003,
            PushFilterRequest = 8007,
            PushFilterDisussion = 8008,
            PushFilterTask = 8009,
            PushLastTime = 8010,
            PushSelectedCols = 8011,

            // activity log
            ActivitySortOrder = 9000,
            ActivitySortBy = 9001,
            ActivitySearchCompany = 9003,

            //devices list
            DeviceSortOrder = 10000,
            DeviceSortBy = 10001,
            DeviceSelectedCols = 10002,

            //work order list
            WorkOrderSortOrder = 11000,
            WorkOrderSortBy = 11001,
            WorkOrderSelectedCols = 11002,
            WorkOrderSearchName = 11003,
            WorkOrderSearchCompany = 11004,
            WorkOrderSearchSolver = 11005,
            WorkOrderSearchNum = 11006,
            WorkOrderSearchRequestName = 11007,
            WorkOrderSearchRequestNum = 11008,

            // user select dialogs
            UserSelectSortOrder = 12000,
            UserSelectSortBy = 12001,
            UserSelectSelectedCols = 12002,

            // msg wall
            WallSortOrder = 13000,
            WallSortBy = 13001,
            WallSelectedCols = 13002,
            WallSearchName = 13003,
            WallFilterScope = 13004,
            WallFilterFolderScope = 13005,
            WallSearchText = 13006,

            /// <summary>
            /// The blocks from here on have no heading, but the thousands digit still selects the
            /// list; for example 15000 to 15010 all belong to CMDB configuration items.
            /// </summary>
            AnnoSortOrder = 14000,
            AnnoSortBy = 14001,
            AnnoSelectedCols = 14002,
            AnnoSearchName = 14003,
            AnnoFilterScope = 14004,

            CmdbCiSortOrder = 15000,
            CmdbCiSortBy = 15001,
            CmdbCiSelectedCols = 15002,
            CmdbCiSearchName = 15003,
            CmdbCiSearchId = 15004,
            CmdbCiSearchCustomer = 15005,
            CmdbCiScannerFields = 15006,
            CmdbCiFilterMaingroup = 15007,
            CmdbCiFilterType = 15008,
            CmdbMdevicePgSetting = 15009,
            CmdbPostponedStartVersioning = 15010,

            LogSortOrder = 16000,
            LogSortBy = 16001,
            LogSelectedCols = 16002,
            LogSearchText = 16003,

            DiscussionSortOrder = 17000,
            DiscussionSortBy = 17001,
            DiscussionSelectedCols = 17002,
            DiscussionSearchText = 17003,
            DiscussionSearchTo = 17004,
            DiscussionSearchReqID = 17005,
            DiscussionSearchReqTitle = 17006,
            DiscussionSearchCustomer = 17007,
            DiscussionFilterType = 17008,
            DiscussionFilterReqState = 17009,
            DiscussionFilterTag = 17010,
            DiscussionGroupByLast = 17011,
            DiscussionHotkeys = 17012,

            UsedMaterialDocumentSortOrder = 18000,
            UsedMaterialDocumentSortBy = 18001,
            UsedMaterialDocumentSelectedCols = 18002,

            UsedMaterialDocumentEntrySortOrder = 19000,
            UsedMaterialDocumentEntrySortBy = 19001,
            UsedMaterialDocumentEntrySelectedCols = 19002,

            ApprovalSortOrder = 20000,
            ApprovalSortBy = 20001,
            ApprovalSelectedCols = 20002,
            ApprovalSearchRule = 20003,
            ApprovalSearchLink = 20004,
            ApprovalFilterScope = 20005,

            MsgProcessingCount = 21000,

            OfferSortOrder = 22000,
            OfferSortBy = 2201,
            OfferSearchName = 22002,
            OfferSearchCode = 22003,
            OfferSearchCompany = 22004,
            OfferSelectedCols = 22005,

            SettingsFont = 23000,
            SettingsDefaultModule = 23001,
            SettingsFontSize = 23002,

            SettingsLogHistory = 23003,
        }
        /// <summary>
        /// Writes the flag as the lowercase string "true" or "false". This matches the exact text
        /// IsDisableWSSync compares against, which bool.ToString alone would not, since it gives
        /// "True".
        /// </summary>
        public static void DisableWSSync(bool disable)
        {
            PrilatixRepository.SaveItem(new DbSetting() { id = (int)Id.GlobalDisableWSSync, value = disable.ToString().ToLower() });
        }
        public static bool IsDisableWSSync()
        {
            // A missing row, a null value or any text other than exactly "true" reads as false.
            // Sync therefore counts as enabled until DisableWSSync(true) has been saved.
            var loaded = PrilatixRepository.GetItem<DbSetting>((int)Id.GlobalDisableWSSync);
            if (loaded != null && loaded.value == "true")
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Holds the numeric value of a DbSetting.Id member. It is the only key, so saving the same
        /// id again addresses the same setting.
        /// </summary>
        [PrimaryKey]
        public int id { get; set; }
        /// <summary>
        /// Values are stored as text, and callers convert to and from their own types, as the
        /// boolean switch does with "true" and "false".
        /// </summary>
        public string value { get; set; }
    }
}
