namespace Notifications
{
    /// <summary>
    /// A configuration file's base name with the hash of its text, as recorded in the statistics.
    /// </summary>
    public sealed class FunctionHashPair<TName, THash>
    {
        public FunctionHashPair(TName name, THash hash)
        {
            Name = name;
            Hash = hash;
        }

        public TName Name { get; private set; }

        public THash Hash { get; private set; }
    }

    /// <summary>
    /// A configuration file's hash with its text, as uploaded.
    /// </summary>
    public sealed class HashXmlPair<THash, TXml>
    {
        public HashXmlPair(THash hash, TXml xml)
        {
            Hash = hash;
            Xml = xml;
        }

        public THash Hash { get; private set; }

        public TXml Xml { get; private set; }
    }
}
