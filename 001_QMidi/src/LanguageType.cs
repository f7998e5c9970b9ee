/*
 * Three language choices; English is 0 and the default.
 */
namespace Q_Midi
{
    public enum LanguageType
    {
        English,
        SimplifiedChinese,
        TraditionalChinese,
    }
}
