/*
 * Declares two assembly-level attributes that each carry one string, and applies both to this
 * assembly with fixed values, so a source identifier and a source timestamp can later be read back
 * from the assembly's metadata through reflection. Each attribute stores its constructor argument
 * and exposes it through a read-only property.
 */
using System.Reflection;
using Braribex.Tellemex.Platform.External.SQLite;

[assembly: AssemblySourceIdAttribute("Unknown")]
[assembly: AssemblySourceTimeStampAttribute("Unknown")]

namespace Braribex.Tellemex.Platform.External.SQLite
{
    /// <summary>
    /// AllowMultiple keeps its default of false, so the assembly can carry at most one instance of
    /// this attribute.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Assembly, Inherited = false)]
    internal sealed class AssemblySourceIdAttribute : System.Attribute
    {
        private string sourceId;

        public AssemblySourceIdAttribute(string value)
        {
            sourceId = value;
        }

        public string SourceId
        {
            get
            {
                return sourceId;
            }
        }
    }
}

namespace Braribex.Tellemex.Platform.External.SQLite
{
    [System.AttributeUsage(System.AttributeTargets.Assembly, Inherited = false)]
    internal sealed class AssemblySourceTimeStampAttribute : System.Attribute
    {
        private string sourceTimeStamp;

        public AssemblySourceTimeStampAttribute(string value)
        {
            sourceTimeStamp = value;
        }

        public string SourceTimeStamp
        {
            get
            {
                return sourceTimeStamp;
            }
        }
    }
}
