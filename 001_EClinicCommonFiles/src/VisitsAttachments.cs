/*
 * Serializable attachment tied to one visit by VisitId, carrying the file name, the path and the
 * raw file bytes.
 */
namespace E_ClinicCommonFiles
{
    using System;

    [Serializable]
    public class VisitsAttachments
    {
        public long Id { get; set; }
        public long VisitId { get; set; }
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public byte[] File { get; set; }
    }
}
