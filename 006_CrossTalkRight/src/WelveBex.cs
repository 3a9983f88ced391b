using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace CrossTalkRight {
  /// <summary>
  /// Holds the licensed edition. It starts as Eval, and only SetLicense changes it.
  /// </summary>
  public static class WelveBex {
    public enum EditionType {
      Eval,
      Std,
      Pro
    }

    public static EditionType Edition { get; private set; }


    public static bool IsPro() {
      return Edition == EditionType.Pro;
    }
    
    static WelveBex() {
      Edition = EditionType.Eval;
    }

    /// <summary>
    /// MD5 is compared with the 16 bytes stored after the data, as an integrity check.
    /// </summary>
    private static byte[] Hash(byte[] aInput) {
      using (MD5 md5 = MD5.Create()) {
        return md5.ComputeHash(aInput);
      }
    }


    #region encryption / decryption
    /// <summary>
    /// convert the base64 string back into a usable form
    /// Strips off the padding
    /// if the keyphrase unscrambles correctly, the hash is stripped from the end of the stream and
    /// compared with the MD5 of the unscrambled data; on a mismatch null is returned.
    /// </summary>
    internal static string[] Decrypt(string aString) {
      List<string> decryptedList = new List<string>();
      
      byte[] byteString = Convert.FromBase64String(aString);

      // because of the way it works, the length of the byte array is always
      // a multiple of 4 with either 2 bytes or 3 bytes of padding added.
      // as there should never be 4 bytes of padding, we should be able to reliably cope with that

      // get the original length
      byte[] byteUnpaddedString = new byte[(byteString.Length / 4 * 3) + byteString.Length % 4];
      // put the bytes in the correct places
      for (int i = 0; i < byteString.Length / 4; i++) {
        byteUnpaddedString[i * 3] = byteString[i * 4 + 1];
        byteUnpaddedString[i * 3 + 1] = byteString[i * 4 + 2];
        byteUnpaddedString[i * 3 + 2] = byteString[i * 4 + 3];
      }

      // last few bytes don't have to be rotated as they don't form a whole word
      if (byteString.Length % 4 != 0) {
        for (int i = 0; i < byteString.Length % 4; i++) {
          byteUnpaddedString[byteString.Length / 4 * 3 + i] = byteString[(byteString.Length / 4) * 4 + i];
        }

      }

      // The first byte is the rotation amount and the last 16 bytes are the hash. Fewer than 17
      // bytes make byteLength negative, and the allocation then throws.
      using (MemoryStream m_Stream = new MemoryStream(byteUnpaddedString)) {
        // Read the whole string, unscrambling it and reconstructing the byte string.
        int unscramblingKey = m_Stream.ReadByte();
        //  length of the scrambled unsalted data
        Int64 byteLength = m_Stream.Length - 1 - 16; // (because we'll never store empty strings, length 0 is an error)
        byteString = new byte[byteLength]; // and initialise the scrambled byte string
        for (int j = 0; j < byteLength; j++) // unscramble the string
        {
          byteString[j] = (byte)(m_Stream.ReadByte());
        }
        byte[] byteHash = new byte[16]; // set an array to hold the hash code
        for (int j = 0; j < 16; j++) // get the hash from the end of the message
        {
          byteHash[j] = (byte)(m_Stream.ReadByte());
        }
        // rotate-left every byte in the string
        for (int j = 0; j < byteString.Length; j++)
          byteString[j] = (byte)((byteString[j] << unscramblingKey) | (byteString[j] >> (8 - unscramblingKey)));
        // compare the MD5 of the message to the message MD5
        if (!ByteArraysEqual(Hash(byteString), byteHash))
          return null;
        // if we got this far, then the message is fine, we can continue processing!
      }
      using (MemoryStream m_cStream = new MemoryStream(byteString)) {
        // each entry is a length byte followed by its UTF-8 text
        while (m_cStream.Position < m_cStream.Length - 1) {
          byte bytLength = (byte)(m_cStream.ReadByte());
          byteString = new byte[bytLength];
          m_cStream.Read(byteString, 0, bytLength);
          decryptedList.Add(Encoding.UTF8.GetString(byteString));
         
        }
        return decryptedList.ToArray();
      }
    }
    #endregion

    /// <summary>
    /// The edition is reset first, so a rejected key leaves Eval. Invalid Base64 throws out of
    /// Decrypt. The five fields must be, in order: the tag, protocol "1", the name, the decimal
    /// serial and the edition.
    /// </summary>
    public static void SetLicense(string aName, int aSerialNumber, string aLicenseKey) {
      Edition = EditionType.Eval;
      
    
      string[] result = Decrypt(aLicenseKey);
      int i = 0;
      if (result == null || result.Length != 5) {
        return; //read error
      }
      if (result[i++] != "CrossTalk") {
        return; //not ours
      }
      if (result[i++] != "1") {
        return; //wrong protocol
      }
      if (result[i++] != aName) {
        return; //name not matching
      }
      if (result[i++] != aSerialNumber.ToString()) {
        return; //serial not matching
      }

      string editionStr = result[i++];
      //default all to eval
      Edition = EditionType.Eval;
      // An unknown edition string leaves Eval.
      if (editionStr == "std")
        Edition = EditionType.Std;
      else if (editionStr == "pro")
        Edition = EditionType.Pro;
    }





    private static bool ByteArraysEqual(byte[] aLeft, byte[] aRight) {
      if (aLeft.Length != aRight.Length)
        return false;

      for (int i = 0; i < aLeft.Length; i++) {
        if (aLeft[i] != aRight[i])
          return false;
      }
      return true;
    }


  }
}
