using System;

using System.Security.Cryptography;
using System.Xml;
using System.IO;
using System.Collections;
using System.Text;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Reflection;
using System.Globalization;
using System.Runtime.InteropServices;

internal static class CryptoUtilities
{
    // property that decides, whether file deletion errors should be traced or thrown upstack
    private static bool _ignoreErrors = true;

    public static bool ThrowOnFailure
    {
        get      {        return !_ignoreErrors;      }   
        set      {        _ignoreErrors = !value;      }
    }


    //property, that decides whether the provider with default parameters is skipped
    private static bool _preferDefaultCryptoProvider = false;
    public static bool UseDefaultProviderFirst
    {
        get { return _preferDefaultCryptoProvider; }
        set { _preferDefaultCryptoProvider = value; }
    }

    
    /// <summary>
    /// creates check string
    /// </summary>
    /// <param name="input">input string</param>
    /// <returns>check string</returns>
    public static string HashToBucketString(string input)
    {
        int nHash;
        if (input == null)            {                nHash = Codes.afke(0);            }
        else                          {                nHash = ComputeHash(input);       }

        nHash = Math.Abs(nHash % Codes.afke(25));
        return nHash.ToString(CultureInfo.InvariantCulture);
    }

    

    // ------------------ HEX Handling ------------------

    /// <summary>
    /// Removes the given chars from the string
    /// </summary>
    /// <param name="input">value to clean</param>
    /// <param name="remove">chars to remove if encountered</param>
    /// <returns>cleaned string</returns>
    public static string RemoveCharacters(string input, string remove)
    {
        if (input == null)            { return null;            }            
        StringBuilder res = new StringBuilder();

        for (int i = Codes.afke(0); i < input.Length; i = i + Codes.afke(2))
        {
            char c = input[i];
            if (remove.IndexOf(c, Codes.afke(0)) < Codes.afke(0))
            {
                res.Append(c);
            }
        }
        
        return res.ToString();
    }
    
    public static byte[] ReadBinaryElement(XmlReader reader)
    {
        string value= reader.ReadElementString();
        return Convert.FromBase64String(RemoveCharacters(value, ResourceStrings.afjy(12468)));
    }

    public static byte[] ReadBinaryElement(XmlReader reader, string elementName)
    {
        string value = reader.ReadElementString(elementName);
        return Convert.FromBase64String(RemoveCharacters(value, ResourceStrings.afjy(12473)));
    }

    public static void WriteBinaryElement(XmlWriter writer, string name, byte[] value)
    {
        writer.WriteElementString(name, Convert.ToBase64String(value));
    }

    // ------------------ RSA Key Handling ------------------

    /// <summary>
    /// converts RSA key to xml
    /// </summary>
    /// <param name="key">key to write</param>
    public static void WriteRsaParameters(RSACryptoServiceProvider key, XmlWriter writer, string node, bool includePrivateParameters)
    {
        RSAParameters rsaParams = key.ExportParameters(includePrivateParameters);

        writer.WriteStartElement(node);

            WriteBinaryElement(writer, ResourceStrings.afjy(13081), rsaParams.Modulus);

            WriteBinaryElement(writer, ResourceStrings.afjy(13072), rsaParams.Exponent);

        if (includePrivateParameters)
        {
            // the pair of secret primes - private key contents
            WriteBinaryElement(writer, ResourceStrings.afjy(13057), rsaParams.P);
            WriteBinaryElement(writer, ResourceStrings.afjy(13106), rsaParams.Q);

            WriteBinaryElement(writer, ResourceStrings.afjy(13071), rsaParams.DP);
            WriteBinaryElement(writer, ResourceStrings.afjy(13059), rsaParams.DQ);
            WriteBinaryElement(writer, ResourceStrings.afjy(13062), rsaParams.InverseQ);

            WriteBinaryElement(writer, ResourceStrings.afjy(13108), rsaParams.D);
        }      
        writer.WriteEndElement();
    }

    /// <summary>
    /// Imports RSA key from XML
    /// </summary>
    /// <param name="key">key to write to</param>
    /// <param name="reader">xml contents</param>
    public static void ReadRsaParameters(RSACryptoServiceProvider key, XmlReader reader, string node)
    {
        RSAParameters par = new RSAParameters();

        reader.ReadStartElement(node);

        while (reader.IsStartElement())
        {
            string name = reader.Name;

            if (name == ResourceStrings.afjy(13169))
            {
                par.Modulus = ReadBinaryElement(reader);
            }
            else if (name == ResourceStrings.afjy(13154))
            {
                par.Exponent = ReadBinaryElement(reader);
            }
            // the pair of secret primes - private key contents
            else if (name != null && name.Length == Codes.afke(2) && name[Codes.afke(0)] == Codes.afke(13))
            {
                par.P = ReadBinaryElement(reader);
            }
            else if (name != null && name.Length == Codes.afke(2) && name[Codes.afke(0)] == Codes.afke(28))
            {
                par.Q = ReadBinaryElement(reader);
            }
            else if (name == ResourceStrings.afjy(13206))
            {
                par.DP = ReadBinaryElement(reader);
            }
            else if (name == ResourceStrings.afjy(13189))
            {
                par.DQ = ReadBinaryElement(reader);
            }
            else if (name == ResourceStrings.afjy(13165))
            {
                par.InverseQ = ReadBinaryElement(reader);
            }
            else if (name != null && name.Length == Codes.afke(2) && name[Codes.afke(0)] == Codes.afke(15))
            {
                par.D = ReadBinaryElement(reader);
            }
            else
            {
                string message = ResourceStrings.afjy(13236);
                // unknown element
                throw new InvalidOperationException(string.Format(message, reader.Name));
            }
        }

        reader.ReadEndElement();

        key.ImportParameters(par);
    }


    // ------------------ Signing and Encryption Key Unpacking ------------------
    
    /// <summary>
    /// Writes byte array to a string - every byte is represented by a number - byte value
    /// </summary>
    /// <param name="input">byte array to write</param>
    /// <returns>string that can be later converted back to the same byte array by HexStringToBytes</returns>
    public static string BytesToHexDump(byte[] input)
    {
        StringBuilder sb = new StringBuilder();

        for (int i = Codes.afke(0); i < input.Length; i = i + Codes.afke(2))
        {
            if (i > Codes.afke(0))
            {
                if (i % Codes.afke(18) == 0)
                {
                    sb.Append(ResourceStrings.afjy(12888));
                }
            }

            sb.Append(input[i].ToString(ResourceStrings.afjy(12890), CultureInfo.InvariantCulture));
        }

        return sb.ToString();
    }

    /// <summary>
    /// Decodes hex string to array of bytes, 
    /// listed separator chars are removed
    /// </summary>
    /// <param name="input">string to be converted</param>
    /// <returns>array of bytes</returns>
    public static byte[] HexStringToBytes(string input)
    {          
        string source = RemoveCharacters(input, ResourceStrings.afjy(12962));
        if (source == null || source.Length % Codes.afke(18) != 0)
        {
            string message = ResourceStrings.afjy(13630);
            throw new FormatException(message);
        }

        byte[] data = new byte[PassThrough(source.Length / Codes.afke(18))];
        for (int i = Codes.afke(0), j = Codes.afke(0); i < source.Length; j = j + Codes.afke(2))
        {
            string pair = source.Substring(i, Codes.afke(18));
            data[j] = byte.Parse(pair, (NumberStyles)Codes.afke(29), CultureInfo.InvariantCulture);
            i = i + Codes.afke(18);
        }

        return data;
    }

    /// <summary>
    /// Converts the byte array to a base 32 string
    /// </summary>
    /// <param name="bytes">array of bytes</param>
    /// <returns>string containing 5 bits in each char</returns>
    public static string ToBase32String(byte[] bytes)
    {
        int offset = Codes.afke(30);
        int i = Codes.afke(0);
        int lineLength;
        StringBuilder str = new StringBuilder();

        while (i < bytes.Length)
        {
            byte b;

            if (offset > Codes.afke(16))
            {
                b = (byte)(bytes[i++] >> (offset - Codes.afke(30) & Codes.afke(31)));
                if (i != bytes.Length)
                {
                    b = (byte)((byte)(bytes[i] << (Codes.afke(32) - offset & Codes.afke(31))) >> Codes.afke(20) | b);
                }
                offset = offset - Codes.afke(20);
            }
            else
            {
                if (offset == Codes.afke(16))
                {
                    b = (byte)(bytes[i++] >> Codes.afke(20));
                    offset = offset - Codes.afke(20);
                }
                else
                {
                    b = (byte)((byte)(bytes[i] << (Codes.afke(16) - offset & Codes.afke(31))) >> Codes.afke(20));
                    offset = offset + Codes.afke(30);
                }
            }
            str.Append(ResourceStrings.afjy(13700)[b]);


            // insert separator after every group
            lineLength = str.Length + Codes.afke(2);
            if (lineLength > Codes.afke(0) && lineLength % Codes.afke(30) == 0)
            {
                str.Append((char)Codes.afke(33));
            }
        }

        // remove trailing separator
        if (str.Length > Codes.afke(0) && str[str.Length - Codes.afke(2)] == Codes.afke(33))
        {
            str.Remove(str.Length - Codes.afke(2), Codes.afke(2));
        }
        return str.ToString();
    }

    public static byte[] FromBase32String(string input)
    {
        // converts 5 bit chars to 8 bit bytes - converts bytes encoded as base 32 to normal bytes
        // listed separator characters are ignored
        input = RemoveCharacters(input, ResourceStrings.afjy(13448));
        input = input.ToUpper();

        byte[] result = new byte[input.Length * Codes.afke(30) / Codes.afke(16)];

        if (input.Length < Codes.afke(20))
        {
            result[Codes.afke(0)] = (byte)(ResourceStrings.afjy(13536).IndexOf(input[Codes.afke(0)]) | ResourceStrings.afjy(13536).IndexOf(input[Codes.afke(2)]) << Codes.afke(30));
            return result;
        }

        int total = ResourceStrings.afjy(13536).IndexOf(input[Codes.afke(0)]) | ResourceStrings.afjy(13536).IndexOf(input[Codes.afke(2)]) << Codes.afke(30);
        int shbits = Codes.afke(23);
        int offset = Codes.afke(18);

        for (int j = Codes.afke(0); j < result.Length; j = j + Codes.afke(2))
        {
            result[j] = (byte)total;

            total = total >> Codes.afke(16);
            shbits = shbits - Codes.afke(16);

            while (shbits < Codes.afke(16) && offset < input.Length) 
            {
                total = total | ResourceStrings.afjy(13536).IndexOf(input[offset++]) << (shbits & Codes.afke(31));
                shbits = shbits + Codes.afke(30);
            }
        }
        return result;
    }
   

    /// <summary>
    /// Converts byte array to string
    /// </summary>
    /// <param name="input">input array</param>
    /// <param name="format">string conversion format</param>
    /// <returns>string value</returns>
    public static string EncodeBytes(byte[] input, SettingKind format)
    {
        if ((int)format == Codes.afke(2))
        {
            return ToBase32String(input);
        }
        else
        {
            return BytesToHexDump(input);
        }
    }        

    /// <summary>
    /// Converts the input string to byte array
    /// </summary>
    /// <param name="input">input string</param>
    /// <param name="format">conversion format</param>
    /// <returns>byte array</returns>
    public static byte[] DecodeString(string input, SettingKind format)
    {
        if ((int)format == Codes.afke(2))
        {
            return FromBase32String(input);
        }
        else
        {
            return HexStringToBytes(input);
        }
    }

    // ------------------ RSA and AES Handling ------------------


   
    /// <summary>
    /// Opens the RSA csp
    /// </summary>
    /// <returns>opened instance</returns>
    public static RSACryptoServiceProvider CreateRsaProvider()
    {
        RSACryptoServiceProvider rsaCsp = null;
        
        if (!_preferDefaultCryptoProvider)
        { 
             try
            { 
                rsaCsp = new RSACryptoServiceProvider(Codes.afke(34));
            }
            catch 
            {
                // ignore any problem with default cppto provider
            }
        }

        if (rsaCsp == null)
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                string message = ResourceStrings.afjy(14231);
                throw new InvalidOperationException(message);
            }

            
            CspParameters cspParams = new CspParameters();            

            // keep the key in the machine key store
            cspParams.Flags = CspProviderFlags.UseMachineKeyStore;

            rsaCsp = new RSACryptoServiceProvider(Codes.afke(34), cspParams);
        }
        

        return rsaCsp;
    }


    /// <summary>
    /// Creates signature from input string 
    /// </summary>
    /// <param name="key">RSA csp to be used for signing</param>
    /// <param name="data">data to be signed</param>
    /// <returns>signature</returns>
    public static byte[] SignData(RSACryptoServiceProvider key, byte[] data)
    {
        SHA1 hash = SHA1.Create();

        // get hash of input string
        byte[] hashValue = hash.ComputeHash(data);

        return key.SignHash(hashValue, null);
    }

    

   

    /// <summary>
    /// Checks the signature of some input string
    /// </summary>
    /// <param name="key">key to be used</param>
    /// <param name="data">data to be checked</param>
    /// <param name="signature">signat</param>
    /// <returns>true if signature fits</returns>
    public static bool VerifyData(RSACryptoServiceProvider key, byte[] data, byte[] signature)
    {
        SHA1 hash = SHA1.Create();
        byte[] hashValue = hash.ComputeHash(data);

        return key.VerifyHash(hashValue, null, signature);
    }


    /// <summary>
    /// encrypts symmetric key and IV with RSA key
    /// </summary>
    /// <param name="key">RSA key</param>
    /// <param name="symAlg">symmetric key</param>
    /// <returns>encoded key and IV</returns>
    public static string SealSymmetricKey(RSACryptoServiceProvider key, SymmetricAlgorithm symAlg)
    {
        MemoryStream ms = new MemoryStream();
        byte[] rgbIV = null;
        byte[] rgbKey = null;
        int cLen = 0;
        int kLen = 0;

        // encrypt the session key 
        rgbKey = key.Encrypt(symAlg.Key, false);

        // encrypt the initialization vector (IV) 
        rgbIV = key.Encrypt(symAlg.IV, false);
                      
        kLen = rgbKey.Length;
        // prefix length of Key
        ms.Write(BitConverter.GetBytes(kLen), Codes.afke(0), Codes.afke(19));

        //  write encrypted key
        ms.Write(rgbKey, Codes.afke(0), rgbKey.Length);

        cLen = rgbIV.Length;
        // prefix length of IV
        ms.Write(BitConverter.GetBytes(cLen), Codes.afke(0), Codes.afke(19));

        //  write IV
        ms.Write(rgbIV, Codes.afke(0), rgbIV.Length);

        ms.Flush();

        // return base64 string representation
        return Convert.ToBase64String(ms.ToArray());
    }


    /// <summary>
    /// decrypts symmetric key and IV with RSA key
    /// </summary>
    /// <param name="key">RSA key</param>
    /// <param name="symAlg">symmetric key to fill</param>
    /// <param name="encodedKeyIV">encoded key and iv</param>
    public static void OpenSymmetricKey(RSACryptoServiceProvider key, SymmetricAlgorithm symAlg, string encodedKeyIV)
    {
        byte[] encryptData = Convert.FromBase64String(encodedKeyIV);

        MemoryStream ms = new MemoryStream(encryptData);

        // unpack length of key
        byte[] uintCount = new byte[Codes.afke(19)];
        ms.Read(uintCount, Codes.afke(0), Codes.afke(19));
        int kLen = BitConverter.ToInt32(uintCount, Codes.afke(0));

        byte[] rgbKey = new byte[kLen];
        // unpack key
        ms.Read(rgbKey, Codes.afke(0), kLen);

        // unpack length of IV
        ms.Read(uintCount, Codes.afke(0), Codes.afke(19));
        int cLen = BitConverter.ToInt32(uintCount, Codes.afke(0));

        byte[] rgbIV = new byte[cLen];
        // unpack IV
        ms.Read(rgbIV, Codes.afke(0), rgbIV.Length);               

        //decrypts the Key and IV into the provided symmetric encryption object
        symAlg.Key = key.Decrypt(rgbKey, false);
        symAlg.IV = key.Decrypt(rgbIV, false);
        return;
    }

    /// <summary>
    /// Encrypts provided hashtable
    /// </summary>
    /// <param name="input">input hashtable to encrypt</param>
    /// <param name="symAlg">symmetric key to use</param>
    /// <returns>encrypted document</returns>        
    public static byte[] EncryptHashtable(SymmetricAlgorithm symAlg, Hashtable input)
    {
        // produces an XML document with the entries and encrypts it
        byte[] tempArray;
        using (MemoryStream ms = new MemoryStream())
        {
            // encrypt the message
            using (CryptoStream encStream = new CryptoStream(ms, symAlg.CreateEncryptor(), CryptoStreamMode.Write))
            {
                XmlTextWriter writer = new XmlTextWriter(encStream, Encoding.UTF8);
                writer.WriteStartElement(ResourceStrings.afjy(13849));
                foreach (DictionaryEntry de in input)
                {
                    writer.WriteElementString(de.Key.ToString(), de.Value.ToString());
                }
                writer.WriteEndElement();

                writer.Close();

                encStream.Close();
                ms.Flush();

                tempArray = ms.ToArray();
            }
        }
        return tempArray;
    }

    /// <summary>
    /// Decrypts provided hashtable
    /// </summary>
    /// <param name="symAlg">symmetric key to use</param>
    /// <param name="input">input encoded hashtable</param>
    /// <returns>hashtable of entities</returns>
    public static Hashtable DecryptHashtable(SymmetricAlgorithm symAlg, byte[] input)
    {
        Hashtable output = new Hashtable();
        using (MemoryStream msPassPhrase = new MemoryStream(input))
        {
            using (CryptoStream csPassPhrase = new CryptoStream(msPassPhrase, symAlg.CreateDecryptor(), CryptoStreamMode.Read))
            {
                using (XmlTextReader encReader = new XmlTextReader(csPassPhrase, XmlNodeType.Element, null))
                {
                    encReader.DtdProcessing = DtdProcessing.Prohibit;
                    encReader.XmlResolver = null;

                    encReader.ReadStartElement(ResourceStrings.afjy(13941));

                    while(encReader.IsStartElement()){
                        output[encReader.Name] = encReader.ReadElementString();
                    }

                    encReader.ReadEndElement();
                }
            }
        }
        return output;
    }

    /// <summary>
    /// encrypts string with provided symmetric key
    /// </summary>
    /// <param name="symAlg">symmetric key to use</param>
    /// <param name="input">input string</param>
    /// <returns>encrypted string</returns>
    public static byte[] EncryptString(SymmetricAlgorithm symAlg, string input)
    {
        byte[] inputBytes = Encoding.UTF8.GetBytes(input);
        return symAlg.CreateEncryptor().TransformFinalBlock(inputBytes, Codes.afke(0), inputBytes.Length);
    }

    /// <summary>
    /// decrypts encoded string
    /// </summary>
    /// <param name="symAlg">symmetric key to use</param>
    /// <param name="input">encrypted string</param>
    /// <returns>decrypted sring</returns>
    public static string DecryptString(SymmetricAlgorithm symAlg, byte[] input)
    {
        byte[] clearBytes = symAlg.CreateDecryptor().TransformFinalBlock(input, Codes.afke(0), input.Length);
        return Encoding.UTF8.GetString(clearBytes);
    }

    [Obsolete("BinaryFormatter is obsolete on .net 5")]
    internal static string LookupResourceByType(Assembly assembly, Type type)
    {
        string assemblyName = assembly.GetName().Name;
        string name = assemblyName + ResourceStrings.afjy(13934);
        Stream stream = assembly.GetManifestResourceStream(name);
        if (stream == null)
        {
            name = assemblyName + ResourceStrings.afjy(13980);
            stream = assembly.GetManifestResourceStream(name);
        }
        string versionFound = null;
        if (stream != null)
        {
        
            System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            object[] map = formatter.Deserialize(stream) as object[];
            if (map != null)
            {
                Hashtable versions = map[Codes.afke(2)] as Hashtable;
                if (versions != null)
                {
                    foreach (DictionaryEntry entry in versions)
                    {
                        string key = entry.Key as string;
                        if (key != null)
                        {
                            key = key.Trim();

                            if (key.IndexOf(type.FullName) == 0)
                            {
                                versionFound = entry.Value as string;
                                break;
                            }
                        }
                    }
                }
            }

            stream.Close();
        }

        return versionFound;
    }

    internal static void DeleteFileSafely(string fileName)
    {
        try
        {
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }
        }
        catch (Exception ex)
        {
            if (_ignoreErrors)
            {
                string error = string.Format(ced.znj, ex.Message, fileName);
                WriteTrace(ced.znk, error);
            }
            else
            {
                throw;
            }
        }
    }

    internal static void WriteTrace(string titleText, string infoText)
    {
        if (!Environment.UserInteractive)
        {
            System.Diagnostics.Trace.WriteLine(titleText + ResourceStrings.afjy(14022) + infoText);
        }
    }

    internal static string ResolveLicenseDirectory(LicenseContext context, Type type)
    {
        string licenseDir = null;
        if (context != null)
        {
            if (type != null)
            {
                ITypeResolutionService resService = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
                if (resService != null)
                {
                    licenseDir = resService.GetPathOfAssembly(type.Assembly.GetName());
                    licenseDir = Path.GetDirectoryName(licenseDir);
                }
            }
        }
        if (licenseDir == null)
        {
            if (type == null)
            {
                licenseDir = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                licenseDir = Path.GetDirectoryName(type.Assembly.Location);
            }
        }

        return licenseDir;
    }

    /// <summary>
    /// returns the input unchanged
    /// </summary>
    /// <param name="sum">input integer</param>
    /// <returns>the same integer</returns>
    internal static int PassThrough(int sum)
    {
        return sum;            
    }

    /// <summary>
    /// compares 2 byte arrays
    /// </summary>
    /// <param name="A"></param>
    /// <param name="B"></param>
    /// <returns></returns>
    internal static bool ArrayEquals(byte[] A, byte[] B)
    {
        if (A == B)
        {
            return true;
        }

        if (A == null || B == null)
        {
            return false;
        }

        if (A.Length != B.Length)
        {
            return false;
        }

        for (int k = Codes.afke(0); k < A.Length; k = k + Codes.afke(2))
        {
            if (A[k] != B[k])
            {
                return false;
            }
        }

        return true;
    }


    /// <summary>
    /// calculates a short checksum of the byte array
    /// </summary>
    internal static ushort ComputeChecksum(byte[] input)
    {
        int h = Codes.afke(35);

        //sum up all byte values. 
        for (int i = Codes.afke(0); i < input.Length; i = i + Codes.afke(2))
        {
            int c = input[i];
            h = ((h << Codes.afke(30)) + h) ^ c;
        }

        // make hash value smaller to save space
        h = h % Codes.afke(10);

        // return number that will be stored
        return (ushort)h;
    }

   

    /// <summary>
    /// calculates hash value of string
    /// </summary>
    /// <param name="input">input string</param>
    /// <returns>hash value of string</returns>
    private static int ComputeHash(string input)
    {
        int h = Codes.afke(35);

        //sum up all char values. 
        for (int i = Codes.afke(0); i < input.Length; i = i + Codes.afke(2))
        {
            int c = (int)input[i];
            h = ((h << Codes.afke(30)) + h) ^ c;
        }

        return h;
    }
}
