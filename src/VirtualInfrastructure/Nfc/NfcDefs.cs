/*
 * Shared constants for the NFC protocol and disk stream format: the log and diagnostics instances,
 * header magic values, the RLE count layout, conversion flags and message sizes. Also declares
 * NfcFormatException, which the message and conversion code throw on malformed or truncated input.
 */
using System;
using System.Runtime.Serialization;
using VirtualInfrastructure.Utils;

namespace VirtualInfrastructure.Nfc
{
   public static class NfcDefs
   {
      public static readonly Logger VpxLog = new Logger("nfc");
      public static readonly Diagnostics VpxDebug = new Diagnostics(NfcDefs.VpxLog);

      public const bool DEBUG = true;
      public const uint FILE_DSK_HDR_MAGIC = 0x87654321;
      public const uint FILEDSK_RLE_HDR_MAGIC = 0x12345678;
      public const uint FILEDSK_DDB_ENTRTY_MAGIC = 0xdeadbeef;
      public const uint FILE_DATA_HDR_MAGIC = 0xabcdefab;

      /// <summary>
      /// Bit 15 is the flag, and the count takes the lower 15 bits.
      /// </summary>
      public const int RLE_FLAG_BIT = 15;
      public const uint RLE_NON_ZERO_FLAG = (1U << RLE_FLAG_BIT);
      /// <summary>
      /// 32768 - 1 = 32767, the largest count that fits under the flag bit.
      /// </summary>
      public const uint RLE_MAX_COUNT = RLE_NON_ZERO_FLAG - 1;

      /// <summary>
      /// Each conversion flag is a distinct power of two, so flags can be combined with OR into the
      /// single conv field of a message.
      /// </summary>
      public const uint CONV_TEXT_UNIX = 1;
      public const uint CONV_TEXT_WIN = 2;
      public const uint CONV_DSK_VMDK = 4;
      public const uint CONV_DSK_VMFS = 8;

      public const uint CONV_CREATE_SAFE = 16;
      public const uint CONV_CREATE_ALTERNATE = 32;
      public const uint CONV_DSK_FLATTEN = 64;

      //
      // NFC Protocol
      //
      public const int MSG_SIZE = 264;
      /// <summary>
      /// Largest payload length ReadFileData accepts and the chunk size DownloadFile reads with.
      /// </summary>
      public const int MAX_XFER_SIZE = 262144; //  (256*1024)
      /// <summary>
      /// Equals MAX_XFER_SIZE minus MSG_SIZE (262144 - 264), and UploadFile uses it as its chunk
      /// size.
      /// </summary>
      public const int MAX_PAYLOAD_SIZE = 261880;
   }

   /// <summary>
   /// The protected constructor lets the exception be rebuilt by runtime serialization.
   /// </summary>
   [Serializable()]
   public class NfcFormatException : System.Exception
   {
      public NfcFormatException(string msg)
         : base(msg)
      {
      }
      protected NfcFormatException(SerializationInfo info, StreamingContext context)
         : base(info, context)
      {
      }
   }
}
