/*
 * Communication settings group: a start flag and a file count, with no behaviour.
 */
namespace ZallaDor.ClonetService.WebApi.models
{
    public class Communication
    {
        public bool AutoStart { get; set; }

        public int MaxSentFilesCount { get; set; }

    }
}
