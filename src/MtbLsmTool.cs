namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// ID helpers of a scan head: the components of a second scan head carry the head's suffix
    /// ("_2") at the end of their IDs.
    /// </summary>
    public static class MtbLsmTool
    {
        /// <summary>
        /// The part of an ID from its first underscore on ("PrismShort_2" gives "_2"); empty when
        /// the ID has no underscore.
        /// </summary>
        public static string GetMtbIdSuffix(string id)
        {
            int pos = id.IndexOf('_');
            return pos < 0 ? string.Empty : id.Substring(pos);
        }

        /// <summary>
        /// An ID with the suffix of a scan head appended.
        /// </summary>
        public static string AppendMtbIdSuffix(string id, string suffix)
        {
            return id + suffix;
        }
    }
}
