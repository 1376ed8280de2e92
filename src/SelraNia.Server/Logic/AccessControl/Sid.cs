/*
 * Implements IAzManSid for user IDs. A long ID is held both as its 8 bytes in big-endian order and
 * as a 16-digit upper-case hex string. Both constructors derive the string from the same number,
 * so an ID and its byte form give equal StringValue values. Equals compares only the bytes.
 */
using NetSqlAzMan.Interfaces;

namespace SelraNia.Server.Logic.AccessControl
{
    internal class DbAzManSid : IAzManSid
    {
        public const int Dimension = 16;

        [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
        private static readonly string stringValueFormat = "{0:X" + Dimension.ToString() + "}";

        private readonly byte[] binaryValue;
        private readonly string stringValue;

        private DbAzManSid()
        {
        }
        public DbAzManSid(long userID)
        {
            this.binaryValue = GetBinaryValue(userID);
            this.stringValue = GetStringValue(userID);
        }

        public DbAzManSid(byte[] binaryValue)
        {
            this.binaryValue = binaryValue;
            this.stringValue = GetStringValue(binaryValue);
        }

        public byte[] BinaryValue
        {
            get { return binaryValue; }
        }

        public string StringValue
        {
            get { return stringValue; }
        }

        #region IEquatable<IAzManSid> Members

        /// <summary>
        /// Compares byte by byte. A null argument, a null byte array on either side, or a length
        /// difference gives false.
        /// </summary>
        public bool Equals(IAzManSid sid)
        {
            if (sid == null || sid.BinaryValue == null || this.binaryValue == null) return false;
            if (this.binaryValue.Length == sid.BinaryValue.Length)
            {
                for (int cnt = 0; cnt < this.binaryValue.Length; cnt++)
                {
                    if (this.binaryValue[cnt] != sid.BinaryValue[cnt])
                    {
                        return false;
                    }
                }
                return true;
            }
            return false;
        }

        #endregion

        private string GetStringValue(byte[] bytes)
        {
            // Works on a copy so that reversing does not reorder the caller's array, which the
            // byte constructor keeps as BinaryValue. The array needs at least 8 bytes, or ToInt64
            // throws.
            byte[] ordered = (byte[])bytes.Clone();
            if (System.BitConverter.IsLittleEndian)
            {
                System.Array.Reverse(ordered);
            }
            long id = System.BitConverter.ToInt64(ordered, 0);
            string result = GetStringValue(id);
            return result;
        }

        private string GetStringValue(long number)
        {
            string result = string.Format(stringValueFormat, number);
            return result;
        }

        /// <summary>
        /// Gives big-endian order on any platform: 255 becomes 00 00 00 00 00 00 00 FF.
        /// </summary>
        private byte[] GetBinaryValue(long number)
        {
            byte[] bytes = System.BitConverter.GetBytes(number);
            if (System.BitConverter.IsLittleEndian)
            {
                System.Array.Reverse(bytes);
            }
            return bytes;
        }


    }
}
