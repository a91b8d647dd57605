/*
 * Declares the window actions an implementer provides; the screen location is nullable.
 */
using System.Drawing;

namespace GarleTro
{
    public interface IIxneviaInstallerDelegate
    {
        void BringWindowToFront();

        Point? GetWindowScreenLocation();

        void HideWindow();
    }
}
