using System.Text;

namespace Common
{
    /// <summary>
    /// A named field of an IM3 file: the name searched for, where it was found, and the image
    /// dimensions read after it.
    /// </summary>
    class FD_Data
    {
        public FD_Data(string _fieldName)
        {
            fieldName = Encoding.ASCII.GetBytes(_fieldName);
        }

        public byte[] fieldName;

        /// <summary>
        /// File position of the field name; negative until a match is found.
        /// </summary>
        public long fpData = -1;

        public int sizeX;
        public int sizeY;
        public int sizeC;
        public int cbImage;
    }
}
