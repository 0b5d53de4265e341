/*
 * Property-only classes with no behaviour: a root object holding a resource type string and a
 * nested record of an organisation id, dc, version, an update flag and two URLs.
 */
namespace CSharpUtils.JsonResponses
{
    public class CheckUpdateRootObject
    {
        public Representation representation { get; set; }
        public string resource_type { get; set; }
    }

    public class Representation
    {
        public string org_id { get; set; }
        public string dc { get; set; }
        public string version { get; set; }
        public bool update { get; set; }
        public string download_url { get; set; }
        public string fallback_url { get; set; }
    }
}
