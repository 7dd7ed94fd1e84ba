/// <summary>
/// Holds a named entry's address, level, kind and two flags, together with an RSA provider, an
/// encrypted key and an initialization vector, and moves them to and from XML. The key and vector
/// are cached in fields. Their getters fill them through SettingsLoader.zmu when they are null, and
/// changing Address or Level clears them so that the next read calls zmu again. LoadFromFile and
/// ToXml wrap ReadXmlElements and WriteXmlElements. Writing reads the key and vector through those
/// getters, so serializing can trigger zmu.
/// </summary>
internal class SecureSettings
{
    private string name;
    private string address;
    private int level = Codes.afke(7);
    private bool isEnabled;
    private SettingKind kind;
    private bool isLocked = (Codes.afke(2) != 0);
    /// <summary>
    /// Each instance gets its own provider, and the Address setter replaces it with a new one.
    /// </summary>
    private System.Security.Cryptography.RSACryptoServiceProvider rsaProvider = CryptoUtilities.CreateRsaProvider();
    private byte[] encryptedKey;
    private byte[] initVector;

    public string Name
    {
        get
        {
            return this.name;
        }
        set
        {
            this.name = value;
        }
    }

    public string Address
    {
        get
        {
            return this.address;
        }
        set
        {
            if (value != this.address)
            {
                this.address = value;
                // A changed address gets a fresh provider and drops the cached key and vector.
                // Assigning the same value keeps all three.
                this.rsaProvider = CryptoUtilities.CreateRsaProvider();
                this.encryptedKey = null;
                this.initVector = null;
            }
        }
    }

    public int Level
    {
        get
        {
            return this.level;
        }
        set
        {
            // The lower bound is also the field's initial value, so a new instance starts at the
            // minimum allowed level.
            if (value < Codes.afke(7) || value > Codes.afke(8))
            {
                throw new System.ArgumentOutOfRangeException(ResourceStrings.afjy(13110), ResourceStrings.afjy(13096));
            }
            if (value != this.level)
            {
                // Unlike an Address change, this keeps the existing RSA provider and only clears
                // the key material.
                this.encryptedKey = null;
                this.initVector = null;
                this.level = value;
            }
        }
    }

    public SettingKind Kind
    {
        get
        {
            return this.kind;
        }
        set
        {
            this.kind = value;
        }
    }

    public bool IsEnabled
    {
        get
        {
            return this.isEnabled;
        }
        set
        {
            this.isEnabled = value;
        }
    }

    public bool IsLocked
    {
        get
        {
            return this.isLocked;
        }
        set
        {
            this.isLocked = value;
        }
    }

    public int LockState
    {
        get
        {
            if (!this.isLocked)
            {
                return Codes.afke(9);
            }
            return Codes.afke(10);
        }
    }

    /// <summary>
    /// Callers holding this reference keep the old provider after Address changes, because the
    /// setter swaps the field.
    /// </summary>
    internal System.Security.Cryptography.RSACryptoServiceProvider RsaProvider => this.rsaProvider;

    internal byte[] EncryptedKey
    {
        get
        {
            // This lazy fill runs on every read while the field stays null, including reads made
            // during serialization.
            if (this.encryptedKey == null)
            {
                SettingsLoader.zmu(this);
            }
            return this.encryptedKey;
        }
        set
        {
            this.encryptedKey = value;
        }
    }

    internal byte[] InitVector
    {
        get
        {
            if (this.initVector == null)
            {
                SettingsLoader.zmu(this);
            }
            return this.initVector;
        }
        set
        {
            this.initVector = value;
        }
    }

    public virtual void LoadFromFile(string file)
    {
        // With a null resolver, the reader does not fetch external resources referenced by the
        // document.
        System.Xml.XmlTextReader xmlReader = new System.Xml.XmlTextReader(System.IO.File.OpenRead(file), (System.Xml.XmlNodeType)Codes.afke(2), null);
        xmlReader.XmlResolver = null;
        this.ReadXmlElements(xmlReader);
        xmlReader.Close();
    }

    public virtual string ToXml(bool allowPlainTextPassword)
    {
        System.IO.StringWriter stringWriter = new System.IO.StringWriter();
        System.Xml.XmlTextWriter xmlTextWriter = new System.Xml.XmlTextWriter(stringWriter);
        this.WriteXmlElements(xmlTextWriter, allowPlainTextPassword);
        xmlTextWriter.Close();
        string result = stringWriter.ToString();
        stringWriter.Close();
        return result;
    }

    public virtual void ReadXmlElements(System.Xml.XmlReader r)
    {
        // The reader must be positioned on the wrapper element. Children may come in any order,
        // and an unrecognized child throws InvalidOperationException naming it. Fields are
        // assigned directly, which skips the Level range check and the cache clearing done by the
        // setters. An absent element leaves its field at its current value.
        r.ReadStartElement();
        while (r.IsStartElement())
        {
            string text = r.Name;
            if (text == ResourceStrings.afjy(13264))
            {
                // This uses the invariant culture to match how Level is written.
                this.level = int.Parse(r.ReadElementString(), System.Globalization.CultureInfo.InvariantCulture);
                continue;
            }
            if (text == ResourceStrings.afjy(13209))
            {
                this.name = r.ReadElementString();
                continue;
            }
            if (text == ResourceStrings.afjy(13192))
            {
                CryptoUtilities.ReadRsaParameters(this.rsaProvider, r, ResourceStrings.afjy(13192));
                continue;
            }
            if (text == ResourceStrings.afjy(13260))
            {
                this.encryptedKey = CryptoUtilities.ReadBinaryElement(r, ResourceStrings.afjy(13260));
                continue;
            }
            if (text == ResourceStrings.afjy(13276))
            {
                this.address = r.ReadElementString();
                continue;
            }
            if (text == ResourceStrings.afjy(13308))
            {
                this.initVector = CryptoUtilities.ReadBinaryElement(r, ResourceStrings.afjy(13308));
                continue;
            }
            if (text == ResourceStrings.afjy(13293))
            {
                this.isEnabled = bool.Parse(r.ReadElementString());
                continue;
            }
            if (text == ResourceStrings.afjy(12801))
            {
                // Enum.Parse matches the member name case-sensitively, which is the form
                // Kind.ToString() produces on write.
                this.kind = (SettingKind)System.Enum.Parse(typeof(SettingKind), r.ReadElementString());
                continue;
            }
            if (text == ResourceStrings.afjy(12814))
            {
                this.isLocked = bool.Parse(r.ReadElementString());
                continue;
            }
            throw new System.InvalidOperationException(string.Format(ResourceStrings.afjy(12860), r.Name));
        }
        r.ReadEndElement();
    }

    public virtual void WriteXmlElements(System.Xml.XmlWriter w, bool allowPlainTextPassword)
    {
        // Unlike the reader, this method emits its own wrapper element.
        w.WriteStartElement(ResourceStrings.afjy(13657));
        w.WriteElementString(ResourceStrings.afjy(13688), this.Name);
        // Address is written only when the flag allows it. The same flag is passed to
        // WriteRsaParameters.
        if (allowPlainTextPassword)
        {
            w.WriteElementString(ResourceStrings.afjy(13668), this.Address);
        }
        CryptoUtilities.WriteRsaParameters(this.RsaProvider, w, ResourceStrings.afjy(13720), allowPlainTextPassword);
        // If the key or vector is still null after the getter runs, Convert.ToBase64String throws
        // ArgumentNullException.
        w.WriteElementString(ResourceStrings.afjy(13773), System.Convert.ToBase64String(this.EncryptedKey));
        w.WriteElementString(ResourceStrings.afjy(13796), System.Convert.ToBase64String(this.InitVector));
        w.WriteElementString(ResourceStrings.afjy(13761), this.Level.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // IsEnabled is written only when true, Kind only when nonzero, and IsLocked only when
        // false. When one of these is absent, reading leaves that field at its default or current
        // value.
        if (this.IsEnabled)
        {
            w.WriteElementString(ResourceStrings.afjy(13321), this.IsEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (this.Kind != 0)
        {
            w.WriteElementString(ResourceStrings.afjy(14081), this.Kind.ToString());
        }
        if (!this.IsLocked)
        {
            w.WriteElementString(ResourceStrings.afjy(14114), this.IsLocked.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        w.WriteEndElement();
    }

    public SecureSettings()
    {
    }
}
