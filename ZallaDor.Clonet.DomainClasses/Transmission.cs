/*
 * One transmission row with a generated key, start and end times, and collections of the sent,
 * received and error file rows that share its TransmissionId.
 */
namespace ZallaDor.Clonet.DomainClasses
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.ComponentModel.DataAnnotations.Schema;

    public class Transmission
    {
        [Key]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public int TransmissionId { get; set; }

        [Column("StartTime", TypeName = "datetime")]
        public Nullable<DateTime> StartTime { get; set; }

        [Column("EndTime", TypeName = "datetime")]
        public Nullable<DateTime> EndTime { get; set; }

        /// <summary>
        /// Virtual so Entity Framework can load these lazily; nothing initializes them here.
        /// </summary>
        public virtual ICollection<SentFile> SentFiles { get; set; }
        public virtual ICollection<SentFileError> SentFilesErrors { get; set; }
        public virtual ICollection<ReceivedFile> ReceivedFiles { get; set; }
        public virtual ICollection<ReceivedFileError> ReceivedFilesErrors { get; set; }

        public Transmission()
        {
            // Uses local time; EndTime stays null until set.
            StartTime = DateTime.Now;
        }
    }
}
