namespace Secretariat.Core.Model
{
    /// <summary>
    /// Describes how the current trait's value should be represented on
    /// platforms that support the configuration of , i.e. Keyboards on mobile devices such as a telephone pad or url pad.
    /// </summary>
    public enum InputScope
    {
        /// <summary>
        /// Numbering starts at -4, so PhraseList is -1, Default is 0 and Url is 1.
        /// </summary>
        Xml = -4,
        /// <summary>
        /// Srgs through PhraseList continue upward from -4.
        /// </summary>
        Srgs,
        RegularExpression,
        PhraseList,
        /// <summary>
        /// Default is 0, the value the enum has when unset.
        /// </summary>
        Default,
        /// <summary>
        /// Later members number upward from 1, so inserting a member shifts all the members after
        /// it.
        /// </summary>
        Url,
        FullFilePath,
        FileName,
        EmailUserName,
        EmailSmtpAddress,
        LogOnName,
        PersonalFullName,
        PersonalNamePrefix,
        PersonalGivenName,
        PersonalMiddleName,
        PersonalSurname,
        PersonalNameSuffix,
        PostalAddress,
        PostalCode,
        AddressStreet,
        AddressStateOrProvince,
        AddressCity,
        AddressCountryName,
        AddressCountryShortName,
        CurrencyAmountAndSymbol,
        CurrencyAmount,
        Date,
        DateMonth,
        DateDay,
        DateYear,
        DateMonthName,
        DateDayName,
        Digits,
        Number,
        OneChar,
        Password,
        TelephoneNumber,
        TelephoneCountryCode,
        TelephoneAreaCode,
        TelephoneLocalNumber,
        Time,
        TimeHour,
        TimeMinorSec,
        NumberFullWidth,
        AlphanumericHalfWidth,
        AlphanumericFullWidth
    }
}
