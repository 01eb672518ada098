/*
 * Carries the details of one comment change as a plain mutable object implementing
 * ICommentChangeArgs: the comment affected, the action taken on it and a collector ID string. Each
 * property reads or writes its own backing field without checks, so null or empty values pass
 * through.
 */
#region

using System;
using Seldevel.Model;

#endregion

namespace Seldevel.Controller {
    [System.Reflection.Obfuscation(ApplyToMembers = true)]
    [Remoting.ConstructClass((Remoting.ConstructType)3)]
    public class CommentChangedArgs : ICommentChangeArgs {

        #region Comment

        private IComment _comment;

        public IComment Comment {
            get {
                return this._comment;
            }
            set {
                this._comment = value;
            }
        }
        #endregion

        #region Action

        private CommentAction _action;

        /// <summary>
        /// The assigned CommentAction value is stored exactly as given, with no range check.
        /// </summary>
        public CommentAction Action {
            get {
                return this._action;
            }
            set {
                this._action = value;
            }
        }
        #endregion

        #region CollectionID

        private string _collectorID;

        public string CollectorID {
            get {
                return this._collectorID;
            }
            set {
                this._collectorID = value;
            }
        }
        #endregion

    }
}
