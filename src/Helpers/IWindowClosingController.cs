namespace GarleTro.Helpers
{
    // Decides whether an installer window may close (and whether to ask the user first),
    // and is told when the close is committed.
    public interface IWindowClosingController
    {
        bool OnQueryClosing(out bool queryUser);
        void OnBeforeClosing();
    }
}
