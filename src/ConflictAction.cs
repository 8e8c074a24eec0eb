/*
 * Possible answers to a target conflict, as returned by IExtractUi.AskConflict.
 */
namespace GaltaLia
{
    public enum ConflictAction
    {
        Ask = 0,
        Overwrite = 1,
        Skip = 2,
        Rename = 3,
    }
}
