/*
 * Classifies a line of settings text as blank, comment, section, setting or invalid.
 */
namespace SolsaVan.Settings
{
    public enum LineType
    {
        Blank,
        Comment,
        Section,
        Setting,
        Invalid
    }
}
