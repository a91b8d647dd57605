/*
 * Declares the callback type that receives an installation result value.
 */
using GarleTro.Enums;

namespace GarleTro
{
    public delegate void InstallIxneviaSetupCallback(eIxneviaInstallationResult result);
}
