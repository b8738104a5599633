/*
 * Property names match the JSON keys exactly, since the deserializer runs with default,
 * case-sensitive options; a component or field absent from the JSON keeps its empty default rather
 * than null.
 */
namespace paui_installer.Classes
{
    // The keys of update.json.
    public class UpdateInfoModel
    {
        public ComponentInfoModel paui { get; set; } = new ComponentInfoModel();
        public ComponentInfoModel nginx { get; set; } = new ComponentInfoModel();
        public ComponentInfoModel php { get; set; } = new ComponentInfoModel();
        public ComponentInfoModel php_runtime { get; set; } = new ComponentInfoModel();
    }

    public class ComponentInfoModel
    {
        public string version { get; set; } = string.Empty;
        public string download_url { get; set; } = string.Empty;
        public string filename { get; set; } = string.Empty;
    }
}
