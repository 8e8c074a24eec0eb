namespace GaltaLia
{
    /// <summary>
    /// Callbacks extraction uses for passwords, conflict answers with apply-to-all, and warnings.
    /// </summary>
    public interface IExtractUi
    {
        string AskPassword(string archive, bool wrongBefore);
        ConflictAction AskConflict(string target, out bool applyAll);
        void Warn(string message);
    }
}
