/*
 * Gives the shared app the Android default locale as a language tag.
 */
namespace HiveGateway.Droid
{
    public class OsCulture : IOsCulture
    {
        public string GetCultureName()
        {
            return Java.Util.Locale.Default.ToLanguageTag();
        }
    }
}
