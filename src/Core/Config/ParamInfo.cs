/*
 * Plain data carriers: ParamInfo holds one catalog entry, and BindingInfo holds a bind command's
 * label plus its raw text.
 */
namespace Cfg730.Core.Config
{
    public sealed class ParamInfo
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Category { get; set; }
        public string Description { get; set; }
    }

    public sealed class BindingInfo
    {
        public string Title { get; set; }
        public string Description { get; set; }
    }
}
