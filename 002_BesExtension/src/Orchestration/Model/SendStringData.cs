using MessagePack;

namespace Orchestration.Model
{
    /// <summary>
    /// Model da mensagem de envio de comando
    /// </summary>
    [MessagePackObject]
    public class SendStringData
    {
        /// <summary>
        /// Data (JSON format)
        /// </summary>
        [Key(0)]
        public string? Data { get; set; }

        /// <summary>
        /// DataGzip (Compressed Data) - (Return in Data)
        /// </summary>
        [Key(1)]
        public byte[]? DataGzip { get; set; }
    }
}
