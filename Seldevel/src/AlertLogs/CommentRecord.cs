/*
 * Holds one comment's text, time, object ID and comment ID in plain fields, set and read through
 * paired methods. Nothing is checked, so any field never set keeps its default: null text,
 * DateTime.MinValue or zero.
 */
using System;
using Seldevel.Model;

namespace AlertLogs
{
    /// <summary>
    /// A comment on a session.
    /// </summary>
    public class CommentRecord : IComment
    {
        private string value;
        private DateTime dateTime;
        private long objectID;
        private long commentID;

        public void SetValue(string value) { this.value = value; }

        public void SetDateTime(DateTime dateTime) { this.dateTime = dateTime; }

        public void SetObjectID(long objectID) { this.objectID = objectID; }

        public void SetCommentID(long commentID) { this.commentID = commentID; }

        public long GetCommentID() { return this.commentID; }

        public string GetValue() { return this.value; }

        public DateTime GetDateTime() { return this.dateTime; }

        public long GetObjectID() { return this.objectID; }
    }
}
