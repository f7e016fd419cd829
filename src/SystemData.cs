/*
 * Holds a flat set of settings as publicly readable and writable properties and has no methods,
 * constructor or logic of its own. Every member is an auto-implemented property, so a read returns
 * exactly what was last assigned, and nothing is validated, converted, linked or saved here.
 * Properties not yet assigned keep their type defaults. Strings, arrays and nullable types start
 * as null, bool starts as false, numbers start at zero, Guid starts as Guid.Empty and DateTime
 * starts as DateTime.MinValue. Many settings repeat as numbered families with suffixes 1 to 25,
 * and each member is a separate property with no index to reach it.
 */
using System;
using System.Data.Entity.Core.Objects;
using System.Data.SqlClient;

namespace AlveLix
{
    /// <summary>
    /// Sealed, so no type can derive from it and add behaviour. Callers fill and read an instance
    /// only through the property setters and getters below.
    /// </summary>
    public sealed class SystemData
    {
        #region Public Properties

        /// <summary>
        /// Address1, Address2 and Address3 are three unrelated strings. Nothing joins them or
        /// checks their order, so an empty Address2 is stored as given and does not shift Address3
        /// up.
        /// </summary>
        public string Address1 { get; set; }

        public string Address2 { get; set; }

        public string Address3 { get; set; }

        public string Phone { get; set; }

        public string Fax { get; set; }

        /// <summary>
        /// Charge_Type_1 through Charge_Type_25 form a numbered family that is declared in two
        /// blocks, 1 to 12 here and 13 to 25 further down. Because there is no indexer, code that
        /// wants the nth entry must name the property directly or use reflection. Adding a 26th
        /// entry means declaring a new property.
        /// </summary>
        public string Charge_Type_1 { get; set; }

        public string Charge_Type_2 { get; set; }

        public string Charge_Type_3 { get; set; }

        public string Charge_Type_4 { get; set; }

        public string Charge_Type_5 { get; set; }

        public string Charge_Type_6 { get; set; }

        public string Charge_Type_7 { get; set; }

        public string Charge_Type_8 { get; set; }

        public string Charge_Type_9 { get; set; }

        public string Charge_Type_10 { get; set; }

        public string Charge_Type_11 { get; set; }

        public string Charge_Type_12 { get; set; }

        public string MS_Receipt { get; set; }

        public string MS_Account { get; set; }

        public string MS_Payment { get; set; }

        public string MS_Statement { get; set; }

        /// <summary>
        /// Nullable, so null ("never set") stays distinct from 0. A caller that reads .Value
        /// without checking HasValue throws InvalidOperationException when the value is null.
        /// </summary>
        public int? DefaultPracID { get; set; }

        public string AccountName { get; set; }

        public string BSB { get; set; }

        public string AccountNo { get; set; }

        /// <summary>
        /// bool? has three states, null, false and true. A check such as `== true` treats null the
        /// same as false, while `!= false` treats null the same as true.
        /// </summary>
        public bool? BankingSheets { get; set; }

        public bool? PrintCards { get; set; }

        public bool? PrintCash { get; set; }

        /// <summary>
        /// short? holds -32768 to 32767 or null. Assigning an int outside that range needs an
        /// explicit cast, and in an unchecked context the cast wraps instead of failing.
        /// </summary>
        public short? RecallPeriod { get; set; }

        public bool? UseFileNo { get; set; }

        public short? AppointmentTimeSlots { get; set; }

        /// <summary>
        /// AppointmentStartTime and AppointmentEndTime are independent nullable shorts. Nothing
        /// here requires the start to be less than the end.
        /// </summary>
        public short? AppointmentStartTime { get; set; }

        public short? AppointmentEndTime { get; set; }

        public string MS_Statement_60 { get; set; }

        public string MS_Statement_90 { get; set; }

        public bool? AutoFileNo { get; set; }

        public int? NormalPatientTypeID { get; set; }

        public int? NewPatientTypeID { get; set; }

        public string MS_Invoice { get; set; }

        public string ACN { get; set; }

        public string Version { get; set; }

        public string DiscountDesc { get; set; }

        public int? AppRecTypeID { get; set; }

        public bool? PrintCheques { get; set; }

        public string RegistrationName { get; set; }

        /// <summary>
        /// Non-nullable, unlike the bool? settings above. An instance that was never assigned
        /// reports false, and this cannot be told apart from an explicit false.
        /// </summary>
        public bool UseServerTime { get; set; }

        public bool RefreshApp { get; set; }

        public int? RefreshRate { get; set; }

        public bool UseColour { get; set; }

        public string ABN { get; set; }

        /// <summary>
        /// Nullable single-precision float, so decimal fractions may not be stored exactly. Code
        /// that compares it for exact equality can see small differences.
        /// </summary>
        public float? GSTRate { get; set; }

        public bool UseGST { get; set; }

        /// <summary>
        /// ChargeGST1 through ChargeGST25 are plain bools that default to false. They share numeric
        /// suffixes with the Charge_Type family, but no code here links a flag to its same-numbered
        /// string.
        /// </summary>
        public bool ChargeGST1 { get; set; }

        public bool ChargeGST2 { get; set; }

        public bool ChargeGST3 { get; set; }

        public bool ChargeGST4 { get; set; }

        public bool ChargeGST5 { get; set; }

        public bool ChargeGST6 { get; set; }

        public bool ChargeGST7 { get; set; }

        public bool ChargeGST8 { get; set; }

        public bool ChargeGST9 { get; set; }

        public bool ChargeGST10 { get; set; }

        public bool ChargeGST11 { get; set; }

        public bool ChargeGST12 { get; set; }
        
        public int? MaxUsers { get; set; }

        public string EXEVersion { get; set; }

        public string DBVersion { get; set; }

        /// <summary>
        /// Null until assigned. No time zone or DateTimeKind is enforced here, so the Kind is
        /// whatever the caller supplied.
        /// </summary>
        public DateTime? DBLastChanged { get; set; }

        /// <summary>
        /// Second block of the Charge_Type family, numbers 13 to 25. It behaves exactly like
        /// entries 1 to 12.
        /// </summary>
        public string Charge_Type_13 { get; set; }

        public string Charge_Type_14 { get; set; }

        public string Charge_Type_15 { get; set; }

        public string Charge_Type_16 { get; set; }

        public string Charge_Type_17 { get; set; }

        public string Charge_Type_18 { get; set; }

        public string Charge_Type_19 { get; set; }

        public string Charge_Type_20 { get; set; }

        public string Charge_Type_21 { get; set; }

        public string Charge_Type_22 { get; set; }

        public string Charge_Type_23 { get; set; }

        public string Charge_Type_24 { get; set; }

        public string Charge_Type_25 { get; set; }

        /// <summary>
        /// Second block of the ChargeGST flags, numbers 13 to 25. They default to false like
        /// entries 1 to 12.
        /// </summary>
        public bool ChargeGST13 { get; set; }

        public bool ChargeGST14 { get; set; }

        public bool ChargeGST15 { get; set; }

        public bool ChargeGST16 { get; set; }

        public bool ChargeGST17 { get; set; }

        public bool ChargeGST18 { get; set; }

        public bool ChargeGST19 { get; set; }

        public bool ChargeGST20 { get; set; }

        public bool ChargeGST21 { get; set; }

        public bool ChargeGST22 { get; set; }

        public bool ChargeGST23 { get; set; }

        public bool ChargeGST24 { get; set; }

        public bool ChargeGST25 { get; set; }

        public bool ShowTitles { get; set; }

        public string DefaultState { get; set; }

        public DateTime? LastBackupDate { get; set; }

        public int? LastBackupStatus { get; set; }

        public bool InvoiceNumbers { get; set; }

        /// <summary>
        /// RStatus and RStatus2 are separate strings. Setting one never changes the other.
        /// </summary>
        public string RStatus { get; set; }

        public bool Rounding { get; set; }

        public string MS_Statement_30 { get; set; }

        public int StartDay { get; set; }

        /// <summary>
        /// A single int with no constants, masks or helpers defined in this class. Any meaning for
        /// its individual bits comes from code that reads it.
        /// </summary>
        public int Flags { get; set; }

        public int Profession { get; set; }

        public bool bSingleRecForHICAPS { get; set; }

        public string SMSUser { get; set; }

        /// <summary>
        /// SMSUser and SMSPass are stored and returned exactly as passed in. No encoding or
        /// transformation happens in this class.
        /// </summary>
        public string SMSPass { get; set; }

        public string DefaultQuoteType { get; set; }

        public string MS_Quote { get; set; }

        public string RStatus2 { get; set; }

        public int AdvPrintCards { get; set; }

        public string MS_AppSchedule { get; set; }

        public string SMSPrefix { get; set; }

        public bool ReferDrUpdated { get; set; }

        public bool CBIncludeGST { get; set; }

        public int AdvStatementCards { get; set; }

        public bool CashBookUpdated { get; set; }

        public bool PhotoUpdated { get; set; }

        public int CheckExistingPatient { get; set; }

        /// <summary>
        /// PayOnBilling1 through PayOnBilling25 are 25 independent bools that default to false.
        /// Their suffix numbers match the other numbered families, but only by name.
        /// </summary>
        public bool PayOnBilling1 { get; set; }

        public bool PayOnBilling2 { get; set; }

        public bool PayOnBilling3 { get; set; }

        public bool PayOnBilling4 { get; set; }

        public bool PayOnBilling5 { get; set; }

        public bool PayOnBilling6 { get; set; }

        public bool PayOnBilling7 { get; set; }

        public bool PayOnBilling8 { get; set; }

        public bool PayOnBilling9 { get; set; }

        public bool PayOnBilling10 { get; set; }

        public bool PayOnBilling11 { get; set; }

        public bool PayOnBilling12 { get; set; }

        public bool PayOnBilling13 { get; set; }

        public bool PayOnBilling14 { get; set; }

        public bool PayOnBilling15 { get; set; }

        public bool PayOnBilling16 { get; set; }

        public bool PayOnBilling17 { get; set; }

        public bool PayOnBilling18 { get; set; }

        public bool PayOnBilling19 { get; set; }

        public bool PayOnBilling20 { get; set; }

        public bool PayOnBilling21 { get; set; }

        public bool PayOnBilling22 { get; set; }

        public bool PayOnBilling23 { get; set; }

        public bool PayOnBilling24 { get; set; }

        public bool PayOnBilling25 { get; set; }

        /// <summary>
        /// GapOnly1 through GapOnly25 are another set of 25 independent bools that default to
        /// false. Nothing here enforces a relationship between GapOnly and PayOnBilling flags with
        /// the same number.
        /// </summary>
        public bool GapOnly1 { get; set; }

        public bool GapOnly2 { get; set; }

        public bool GapOnly3 { get; set; }

        public bool GapOnly4 { get; set; }

        public bool GapOnly5 { get; set; }

        public bool GapOnly6 { get; set; }

        public bool GapOnly7 { get; set; }

        public bool GapOnly8 { get; set; }

        public bool GapOnly9 { get; set; }

        public bool GapOnly10 { get; set; }

        public bool GapOnly11 { get; set; }

        public bool GapOnly12 { get; set; }

        public bool GapOnly13 { get; set; }

        public bool GapOnly14 { get; set; }

        public bool GapOnly15 { get; set; }

        public bool GapOnly16 { get; set; }

        public bool GapOnly17 { get; set; }

        public bool GapOnly18 { get; set; }

        public bool GapOnly19 { get; set; }

        public bool GapOnly20 { get; set; }

        public bool GapOnly21 { get; set; }

        public bool GapOnly22 { get; set; }

        public bool GapOnly23 { get; set; }

        public bool GapOnly24 { get; set; }

        public bool GapOnly25 { get; set; }

        public bool UpdatedPOB { get; set; }

        public bool PrintClinicInfo { get; set; }

        /// <summary>
        /// HolidayColour and HolidayTextColour are raw ints. This class does no colour conversion,
        /// so any packing of channels into the int is up to the reader.
        /// </summary>
        public int HolidayColour { get; set; }

        public int HolidayTextColour { get; set; }

        public bool HolidayCanMakeApp { get; set; }

        public int? DefaultStatus { get; set; }

        public int? ArrivedStatus { get; set; }

        public int? ProcessedStatus { get; set; }

        public int ClinicalPeriod { get; set; }

        public bool OrderPGroups { get; set; }

        /// <summary>
        /// AppStartNew and AppEndNew are separate from AppointmentStartTime and AppointmentEndTime.
        /// Assigning one pair leaves the other pair untouched.
        /// </summary>
        public short? AppStartNew { get; set; }

        public short? AppEndNew { get; set; }

        public bool CBAutoCalcGST { get; set; }

        public bool RemoveReminders { get; set; }

        public bool ClinicalCodeUpdated { get; set; }

        public bool ShowMiddleName { get; set; }

        public bool DDUseBankingDetails { get; set; }

        public string DDBSB { get; set; }

        public string DDAccountNo { get; set; }

        public string DDAccountName { get; set; }

        public bool CaseSensitiveNotes { get; set; }

        public int PrefNameDisplay { get; set; }

        public DateTime? LSD { get; set; }

        public int? GroupPatientTypeID { get; set; }

        /// <summary>
        /// byte[] is a reference type, so the getter returns the same array instance that was
        /// assigned. Writing into its elements changes what every holder of this instance sees. It
        /// is null until assigned.
        /// </summary>
        public byte[] DefaultPhoto { get; set; }

        public bool PWC { get; set; }

        public string BPayBillerCode { get; set; }

        public bool UpdatedBPAY { get; set; }

        public int? SelectedMBS { get; set; }

        public string AccStats { get; set; }

        public short BroadcastChannel { get; set; }

        public bool ClinicalNotesAppBookinfo { get; set; }

        /// <summary>
        /// Independent of DBVersion and EXEVersion. Updating one version string does not update the
        /// others.
        /// </summary>
        public string DBVersion2 { get; set; }

        public string MedicareVersion { get; set; }

        public bool PrintPCI { get; set; }

        public bool PrintBB { get; set; }

        public bool PrintDVA { get; set; }

        public DateTime? LastBackupUtilityDate { get; set; }

        /// <summary>
        /// DB_Serial is a string, while DBSerial further down is a Guid. They are two separate
        /// properties with no synchronisation, so one can be set while the other stays null or
        /// Guid.Empty.
        /// </summary>
        public string DB_Serial { get; set; }

        public DateTime? LastMBSFeeUpdate { get; set; }

        public bool NeedMBSFeeUpdate { get; set; }

        /// <summary>
        /// A nullable short stored alongside CustomHeaderImage. Nothing here checks that a usage
        /// value is present when the image is set, or the reverse.
        /// </summary>
        public short? CustomHeaderImageUsage { get; set; }

        /// <summary>
        /// Same reference semantics as DefaultPhoto: it shares the assigned array and is null by
        /// default.
        /// </summary>
        public byte[] CustomHeaderImage { get; set; }

        public bool? DefaultReminder { get; set; }

        public bool? DefaultSMSReminder { get; set; }

        public bool? DefaultEmailReminder { get; set; }

        public string BackupPW { get; set; }

        public string XrayText { get; set; }

        public bool WorkSafeClaiming { get; set; }

        public string EFTPOSSurchargeItemCode { get; set; }

        public bool ExportNZAccounts { get; set; }

        /// <summary>
        /// A non-nullable Guid, so an unassigned instance reports Guid.Empty rather than null.
        /// </summary>
        public Guid DBSerial { get; set; }

        public bool UseMoneyDrawer { get; set; }

        public string MoneyDrawerPath { get; set; }

        public string MoneyDrawerParams { get; set; }

        public int MoneyDrawerOpenOn { get; set; }

        public DateTime? LastBackupWarning { get; set; }

        public DateTime? LastBackupUtilityWarning { get; set; }

        /// <summary>
        /// LastBackup1, LastBackup2 and LastBackup3 are unrelated strings. LastBackup3 is declared
        /// after PendingRestore, and that declaration order has no effect on behaviour.
        /// </summary>
        public string LastBackup1 { get; set; }

        public string LastBackup2 { get; set; }

        public DateTime? PendingRestore { get; set; }

        public string LastBackup3 { get; set; }

        public int? DefaultClassType { get; set; }

        public int DefaultHistoryID { get; set; }

        public int DefaultTreatmentID { get; set; }

        public int DefaultChartID { get; set; }

        public bool ClinicalConditions { get; set; }

        public bool WarnSMS { get; set; }

        public int WarnSMSBalance { get; set; }

        public bool ShowWarningsInWAB { get; set; }

        public bool WantLastBilledApp { get; set; }

        public bool BPAYAcceptCredit { get; set; }

		public string WebAppBookURL { get; set; }

		public bool WABShowTooltip { get; set; }

		public bool MailChimpEnabled { get; set; }

		public string MailChimpAPIKey { get; set; }

		public string MailChimpListID { get; set; }

		public string MailChimpAccountName { get; set; }

		public string MailChimpUserName { get; set; }

		public string MailChimpEmail { get; set; }

		public bool MailChimpExcludeArchived { get; set; }

		public DateTime? MailChimpLastUpload { get; set; }

		public DateTime? MailChimpSetArchiveFlag { get; set; }

		public DateTime? MailChimpLastUnsubscribe { get; set; }

		public string WCQAPIKey { get; set; }

		public string WCQUsername { get; set; }

		public string WCQPassword { get; set; }

		public int ReceiptEmailTemplateID { get; set; }

		/// <summary>
		/// Int16 holds -32768 to 32767. Because it is stored as a number, leading zeros are not
		/// kept; for example, 0800 reads back as 800.
		/// </summary>
		public Int16 Postcode { get; set; }

		public string DefaultColours { get; set; }

		public string WCQURL { get; set; }

		public bool? WCQEnabled { get; set; }

		public string WCQAccountName { get; set; }

		public string WCQAccountNumber { get; set; }

		public int BPAYCheckDigitRoutine { get; set; }

		public string PNChannel { get; set; }

		public bool MessengerIsGlobal { get; set; }

		public bool AddiCalendarToSMSReminders { get; set; }

		public bool UseSMSReminderRule { get; set; }

		public int SMSReminderBeforeApp { get; set; }

		public bool SMSReminderExclusions { get; set; }

		/// <summary>
		/// SMSReminderExcludeStart and SMSReminderExcludeEnd are non-nullable, so they read as
		/// DateTime.MinValue until assigned. Nothing here requires the start to come before the
		/// end.
		/// </summary>
		public DateTime SMSReminderExcludeStart { get; set; }

		public DateTime SMSReminderExcludeEnd { get; set; }

		public bool SMSReminderSetTime { get; set; }

		public int SMSReminderSetTimeIndex { get; set; }

		/// <summary>
		/// Non-nullable DateTime that stores a full date and time. It reads as DateTime.MinValue
		/// until assigned.
		/// </summary>
		public DateTime SMSReminderTime { get; set; }

		public bool AutoSMS { get; set; }

		public int? AutoSMSTemplateID { get; set; }

		public bool AutoSMSiCalendar { get; set; }

		public string PNChannelSMSReceipt { get; set; }

		public string PNDeliveryReceiptTimeToken { get; set; }

		/// <summary>
		/// A byte accepts only 0 to 255. Assigning an int needs an explicit cast, which wraps in an
		/// unchecked context; for example, 256 becomes 0.
		/// </summary>
		public byte ConvertAttachmentsToPDF { get; set; }

		public string MailChimpAPIVersion { get; set; }

		public string MailChimpUpgradeCode { get; set; }

		public string NewMailChimpUpgradeCode { get; set; }

		public bool AllowMultipleInst { get; set; }

		public bool AMISetFromIni { get; set; }

		public bool UseNewStatements { get; set; }

		public int StatementEmailTemplateID { get; set; }

		public byte StateInvDeliveryPreference { get; set; }

		public string SendGridAPIKey { get; set; }

		public string SendGridFromEmail { get; set; }

		public int InvoiceEmailTemplateID { get; set; }

		public string XeroConsumerKey { get; set; }

		public string XeroConsumerSecret { get; set; }

		public int? XeroOrganisationID { get; set; }

		/// <summary>
		/// Written with a block body, but the bare get and set make it an auto-property just like
		/// the one-line declarations.
		/// </summary>
		public string WABVersion
		{
			get;
			set;
		}

		public string RemittanceMessage { get; set; }

		public string XeroPassword { get; set; }

		/// <summary>
		/// Every account ID in this run is an independent int? that defaults to null. Nothing here
		/// checks that they are distinct from one another.
		/// </summary>
		public int? XeroDefaultInvoiceAccountID { get; set; }

		public int? XeroDefaultPaymentAccountID { get; set; }

		public int? XeroPreviousCreditAccountID { get; set; }

		public int? XeroCashAccountID { get; set; }

		public int? XeroChequeAccountID { get; set; }

		public int? XeroGroupChequeAccountID { get; set; }

		public int? XeroGroupDepositAccountID { get; set; }

		public int? XeroCreditCardAccountID { get; set; }

		public int? XeroEFTPOSAccountID { get; set; }

		public int? XeroTyroHealthpointAccountID { get; set; }

		public int? XeroHICAPSAccountID { get; set; }

		public int? XeroMedicareDVAAccountID { get; set; }

		public int? XeroDirectDepositAccountID { get; set; }

		public bool StatementCVV { get; set; }

		public DateTime? XeroLastSync { get; set; }

		public bool InvoicesInSeparatePDFs { get; set; }

		/// <summary>
		/// A plain int that defaults to 0. No minimum or maximum is enforced in this class.
		/// </summary>
		public int MaxAttachmentsPerEmail { get; set; }

		public bool ConsolidateInvoices { get; set; }

		/// <summary>
		/// Last property of the class. It is a string that defaults to null, like the other string
		/// settings.
		/// </summary>
		public string TouchDXCID { get; set; }

        #endregion
    }
}
