/*
 * Holds the name, URL, target subfolder, type (default "patch") and size of one update file.
 */
namespace LandeRia
{
    public class UpdateFile
    {
        public string FileName { get; set; } = "";
        public string Url { get; set; } = "";
        public string TargetSubfolder { get; set; } = "";
        public string Type { get; set; } = "patch"; 
        public long Size { get; set; }
    }
}
