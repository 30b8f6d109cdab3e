// Stand-in for the host's localization manager (Mafi.Localization): strings made from text that is already translated.
namespace Mafi.Localization
{
    public static partial class LocalizationManager
    {
        public static LocStr CreateAlreadyLocalizedStr(string id, string translatedString) => new LocStr(id, translatedString);
    }

    public readonly partial struct LocStr
    {
        public LocStrFormatted AsFormatted => new LocStrFormatted(TranslatedString);
    }
}
