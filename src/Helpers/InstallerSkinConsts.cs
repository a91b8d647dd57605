namespace GarleTro.Helpers
{
    // Holder of the installer skin's constants, imported with `using static` by the window
    // delegate handler. The skin's look now comes from the web app (app/), so the code reads
    // no constant from here.
    public static class InstallerSkinConsts
    {
    }
}
