/*
 * Holds four values describing one external file, set together by the constructor and changeable
 * afterward through public setters.
 */
namespace DALRITRO.Client.Setup.CustomAtion
{
    class ExternalFileInfo
    {
        public string FileName { get; set; }
        public bool IsVital { get; set; }

        public FilePathEnum FilePath { get; set; }
        public string RealFileName { get; set; }

        /// <summary>
        /// Stores each argument as given, with no check for null or empty names.
        /// </summary>
        public ExternalFileInfo(string fileName, bool isVital, FilePathEnum filePath, string realFileName) {
            FileName = fileName;
            IsVital = isVital;
            FilePath = filePath;
            RealFileName = realFileName;
        }
    }
}
