/*
 * Holds one host's alert state as a plain mutable object implementing IHostHasAlertChangedArgs: an
 * integer host ID and a flag saying whether that host has an alert. Both properties store and
 * return assigned values unchanged, without validation.
 */
#region

using System;

#endregion

namespace Seldevel.Controller {
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    [Remoting.ConstructClass((Remoting.ConstructType)3)]
    public class HostHasAlertChangedArgs : IHostHasAlertChangedArgs {

        #region HostID

        private int _hostId;

        public int HostID {
            get {
                return this._hostId;
            }
            set {
                this._hostId = value;
            }
        }
        #endregion

        #region HasAlert

        private Boolean _hasAlert;

        public Boolean HasAlert {
            get {
                return this._hasAlert;
            }
            set {
                this._hasAlert = value;
            }
        }
        #endregion

    }
}
