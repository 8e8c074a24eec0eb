/*
 * Extraction destination modes picked from menu words, the command line or OpenForm.
 */
namespace GaltaLia
{
    public enum ExtractMode
    {
        Smart = 0,
        Here = 1,
        Folder = 2,
    }
}
