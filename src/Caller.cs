namespace lanriNor
{
    public class Caller
    {
        /// <summary>
        /// Error codes that StickerNumber keeps and GetError turns into text.
        /// </summary>
        public enum STICKER_ERR_NUM
        {
            ERR_NO_ERROR = 0,
            ERR_OUTOFRANGE = 1,
            ERR_DUP_STICKER = 2,
            ERR_PUBLISHER_OUTOFRANGE = 3
        }
    }
}
