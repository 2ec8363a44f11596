namespace RemoteControl.Desktop.Models
{
    /// <summary>
    /// 文件页列表中的一个已接收文件
    /// </summary>
    public class FileInfo
    {
        public FileInfo(string path)
        {
            FilePath = path;
            FileName = System.IO.Path.GetFileName(path);
        }

        public string FileName { get; }
        public string FilePath { get; }
    }
}
