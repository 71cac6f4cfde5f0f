/*
 * Holds two GlobalSettings.Request.CatArea values, a primary and a second one.
 */
namespace Prilatix
{
    public class CompanySettings
    {
        public GlobalSettings.Request.CatArea enumCatAreas { get; set; }
        public GlobalSettings.Request.CatArea enumCatAreas2nd { get; set; }
    }
}
