/*
 * Single-byte codes for the file transfer link: entry kinds, transfer events and protocol markers,
 * and one message code, grouped by the comments inside the class.
 */
namespace PCLinkService.FileTransfer
{
    class DataType
    {
        // File types
        public const byte TYPE_FILE = 0;
        public const byte TYPE_DIRECTORY = 1;

        // File transfer event
        public const byte START_TRANSFER = 2;
        public const byte RAW_DATA = 3;
        public const byte FINISH_SEND = 4;
        public const byte STOP_SEND = 5;
        public const byte TRANSFER_REQUEST = 16;
        public const byte PROTOCPL_MTP = 17;
        public const byte PROTOCPL_TCP = 18;
        public const byte STOP_RECEIVE = 19;
        public const byte FINISH_RECEIVE = 20;
        public const byte FILE_END = 21;

        // Message
        public const byte MSG_BROWSE = 32;
    }
}
