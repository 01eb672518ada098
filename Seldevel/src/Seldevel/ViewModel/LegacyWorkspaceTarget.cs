/*
 * Declares data classes marked up for XmlSerializer that describe legacy workspace data: a target
 * with its settings and a list of time graphs, a time-graph entry, and a summary target record.
 * Each value is a plain field behind a public property with no checks. The strings in
 * XmlAttribute, XmlArray and XmlArrayItem fix the XML names, so renaming a property keeps the
 * format, while editing those strings stops existing files from mapping onto the properties. The
 * only behavior is GetSessionIDFromUniqueIDHash, which derives a session id string from a target's
 * UniqueID.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Seldevel.ViewModel
{
    [Obfuscation(ApplyToMembers = true)]
    public class LegacyWorkspaceTimeGraph
    {
        private string _hostId;

        [XmlAttribute("HostID")]
        public string HostID
        {
            get { return _hostId; }
            set { _hostId = value; }
        }

        private string _ipAddress;

        [XmlAttribute("IPAddress")]
        public string IPAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }

        /// <summary>
        /// Typed as int, so XmlSerializer parses the attribute as an integer: text such as "true"
        /// fails deserialization instead of mapping to a flag.
        /// </summary>
        private int _visible;

        [XmlAttribute("Visible")]
        public int Visible
        {
            get { return _visible; }
            set { _visible = value; }
        }
    }

    [Obfuscation(ApplyToMembers = true)]
    public class LegacyWorskaceSummaryTarget
    {
        private string _targetId;

        [XmlAttribute("TargetID")]
        public string TargetID
        {
            get { return _targetId; }
            set { _targetId = value; }
        }

        private string _hostId;

        [XmlAttribute("HostID")]
        public string HostID
        {
            get { return _hostId; }
            set { _hostId = value; }
        }

        private string _ip;

        [XmlAttribute("IP")]
        public string IP
        {
            get { return _ip; }
            set { _ip = value; }
        }
    }

    [Obfuscation(ApplyToMembers = true)]
    public class LegacyWorkspaceTarget
    {
        private string _targetName;

        [XmlAttribute("TargetName")]
        public string TargetName
        {
            get { return _targetName; }
            set { _targetName = value; }
        }

        private string _ip;

        [XmlAttribute("IP")]
        public string IP
        {
            get { return _ip; }
            set { _ip = value; }
        }

        private string _dns;

        /// <summary>
        /// The XML name is "DNS" while the property is Dns, which shows that the attribute string,
        /// not the C# name, is what the file uses.
        /// </summary>
        [XmlAttribute("DNS")]
        public string Dns
        {
            get { return _dns; }
            set { _dns = value; }
        }

        private int _traceCount;

        [XmlAttribute("TraceCount")]
        public int TraceCount
        {
            get { return _traceCount; }
            set { _traceCount = value; }
        }

        private string _focusPeriod;

        [XmlAttribute("FocusPeriod")]
        public string FocusPeriod
        {
            get { return _focusPeriod; }
            set { _focusPeriod = value; }
        }

        private int _traceInterval;

        [XmlAttribute("TraceInterval")]
        public int TraceInterval
        {
            get { return _traceInterval; }
            set { _traceInterval = value; }
        }

        private string _uniqueSaveName;

        [XmlAttribute("UniqueSaveName")]
        public string UniqueSaveName
        {
            get { return _uniqueSaveName; }
            set { _uniqueSaveName = value; }
        }

        private string _config;

        [XmlAttribute("Config")]
        public string Config
        {
            get { return _config; }
            set { _config = value; }
        }

        private string _uniqueId;

        [XmlAttribute("UniqueID")]
        public string UniqueID { get => _uniqueId; set => _uniqueId = value; }

        private bool _isVisible;
        /// <summary>
        /// Has no XmlAttribute, so XmlSerializer treats this public read/write property as a child
        /// element named IsVisible rather than an attribute.
        /// </summary>
        public bool IsVisible {
            get => _isVisible;
            set => _isVisible = value;
        }

        private bool _targetPaused;

         /// <summary>
         /// XmlSerializer writes this bool as "true" or "false" and reads those or "1" and "0";
         /// other text fails deserialization.
         /// </summary>
         [XmlAttribute("TargetPaused")]
        public bool TargetPaused
        {
            get { return _targetPaused; }
            set { _targetPaused = value; }
        }

        private string _workspaceDataFile;
        [XmlAttribute("WorkspaceDataFile")]
        public string WorkspaceDataFile { get => _workspaceDataFile; set => _workspaceDataFile = value; }

        private string _targetSpecificAlerts;
        [XmlAttribute("TargetSpecificAlerts")]
        public string TargetSpecificAlerts { get => _targetSpecificAlerts; set => _targetSpecificAlerts = value; }

        /// <summary>
        /// The field has no initializer, so a newly constructed target has a null list until one is
        /// assigned; code that adds graphs must allow for that.
        /// </summary>
        private List<LegacyWorkspaceTimeGraph> _timeGraphs;

        [XmlArray("TimeGraphs")]
        [XmlArrayItem("TimeGraph")]
        public List<LegacyWorkspaceTimeGraph> TimeGraphs
        {
            get { return _timeGraphs; }
            set { _timeGraphs = value; }
        }

        /// <summary>
        /// Passes UniqueID to Configuration.Fnv1aHash.ComputeHash and returns the result's ToString
        /// form, so the id depends only on UniqueID: targets sharing a UniqueID get the same
        /// session id, and changing UniqueID changes it.
        /// </summary>
        public string GetSessionIDFromUniqueIDHash()
        {
            return Configuration.Fnv1aHash.ComputeHash(this.UniqueID).ToString();
        }
    }
}
