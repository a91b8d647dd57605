/*
 * Event data pairing the installer's new state with its previous state.
 */
using System;
using GarleTro.Enums;

namespace GarleTro
{
     public class InstallerStateChangedEventArgs : EventArgs
     {
         public eInstallerState InstallerState { get; set; }
         public eInstallerState PrevState { get; set; }
     }
}
