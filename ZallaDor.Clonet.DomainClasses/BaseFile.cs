/*
 * Describes a file record that holds a transmission id, folder pair, file name, MRN and LRN
 * values, a response folder path and error text, mapped to database columns through data
 * annotations.
 */
namespace ZallaDor.Clonet.DomainClasses
{
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;
    
    public class BaseFile
    {
        /// <summary>
        /// The property is named TransmissionId but is stored in a column called Transmission, so
        /// raw SQL must use that column name.
        /// </summary>
        [Column("Transmission", TypeName = "int")]
        public int TransmissionId { get; set; }

        [Column("FolderPairName", TypeName = "nvarchar")]
        [MaxLength(260)]
        public string FolderPairName { get; set; }

        [Column("FileName", TypeName = "nvarchar")]
        [MaxLength(260)]
        public string FileName { get; set; }

        [Column("MRN", TypeName = "nvarchar")]
        [MaxLength(40)]
        public string MRN { get; set; }

        [Column("LRN", TypeName = "nvarchar")]
        [MaxLength(40)]
        public string LRN { get; set; }

        [Column("ResponseFolderPath", TypeName = "nvarchar")]
        [MaxLength(260)]
        public string ResponseFolderPath { get; set; }

        [Column("ErrorDescription", TypeName = "nvarchar")]
        public string ErrorDescription { get; set; }
    }
}
