/*
 * Copies Android NFC Ndef tag state into plain managed snapshots (CYDAVIANfcNdef and
 * CYDAVIANfcNdefRecord), then maps a snapshot to a CYDAVIANfcTag. The tag's UID becomes uppercase
 * hex. When the first record is a MIME record of this app's type, a location GUID is read from its
 * JSON payload. The reverse path, ToCydaviaNfcRecord, builds that MIME record from a tag's
 * LocationUID so both directions share one type string and JSON shape. Both conversions catch
 * every exception and return null or a partial result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Android.App;
using Android.Nfc;
using Android.Nfc.Tech;

using Java.Lang;

using Newtonsoft.Json;

namespace DORMEVEX.Droid
{          
    /// <summary>
    /// CYDAVIA Nfc Ndef
    /// </summary>
    public class CYDAVIANfcNdef
    {
        /// <summary>
        /// Must match byte-for-byte what ToCydaviaNfcRecord writes. Reading compares it ignoring
        /// case, so changing it breaks reading of tags already written.
        /// </summary>
        private const string _NdefPayloadType = "application/locationtag.example";

        /// <summary>
        /// Returns null when ndef is null. Otherwise it copies two record sources: the tag's cached
        /// message into CachedRecords and the supplied messages into Records. ToCydaviaNfcTag reads
        /// only Records.
        /// </summary>
        public static CYDAVIANfcNdef FromNdef(Ndef ndef, global::Android.OS.IParcelable[] messages)
        {
            List<CYDAVIANfcNdefRecord> cachedRecords = null;
            List<CYDAVIANfcNdefRecord> records = null;

            if (ndef == null)
            {
                return null;
            }

            if (ndef.CachedNdefMessage != null)
            {
                cachedRecords = new List<CYDAVIANfcNdefRecord>();

                foreach (var record in ndef.CachedNdefMessage.GetRecords())
                {
                    CYDAVIANfcNdefRecord rec = new CYDAVIANfcNdefRecord(record.Tnf, record.GetTypeInfo(), record.GetId(), record.GetPayload());

                    cachedRecords.Add(rec);
                }
            }

            // Only messages[0] is copied. When the array is null or empty, Records stays null and
            // ToCydaviaNfcTag yields a tag with just the UID.
            if (messages != null && messages.Length > 0)
            {
                var msg = messages[0] as NdefMessage;

                records = new List<CYDAVIANfcNdefRecord>();

                foreach (var record in msg.GetRecords())
                {
                    CYDAVIANfcNdefRecord rec = new CYDAVIANfcNdefRecord(record.Tnf, record.GetTypeInfo(), record.GetId(), record.GetPayload());

                    records.Add(rec);
                }
            }

            // This stays false when CanMakeReadOnly throws, so a failed query reads as "cannot
            // make read-only".
            bool makeReadOnlyValue = false;
            try
            {
                makeReadOnlyValue = ndef.CanMakeReadOnly();
            }
            catch (NullPointerException)
            {
                // Yes this is needed because the CanMakeReadOnly method can either return
                // TRUE or NULL. But the return value is Boolean and can not be null. The
                // only possibility is to catch the exception that is thrown in that case.
            }

            // A null Tag leaves Id null, which ToCydaviaNfcTag treats as "no tag".
            return new CYDAVIANfcNdef(ndef.Tag?.GetId(), ndef.Tag?.GetTechList(), ndef.Type, ndef.MaxSize, ndef.IsWritable, makeReadOnlyValue, cachedRecords?.ToArray(), records?.ToArray());
        }

        /// <summary>
        /// Returns null when there is no snapshot or no Id. It returns a UID-only tag when the
        /// records are missing, the first record is not MIME media, or the type differs. An
        /// exception thrown after the UID is set, such as bad JSON or a null payload, also returns
        /// the UID-only tag.
        /// </summary>
        public static CYDAVIANfcTag ToCydaviaNfcTag(CYDAVIANfcNdef nfcNdef)
        {
            CYDAVIANfcTag cydaviaNfcTag = null;

            try
            {
                if (nfcNdef == null || nfcNdef.Id == null)
                {
                    return cydaviaNfcTag;
                }

                string uid = _ToStringInvariantHEXADisplay(nfcNdef.Id);

                cydaviaNfcTag = new CYDAVIANfcTag();
                cydaviaNfcTag.Id = uid;

                if (nfcNdef.Records == null || nfcNdef.Records.Length == 0)
                {
                    return cydaviaNfcTag;
                }

                // Only the first record is examined, and any further records are ignored.
                CYDAVIANfcNdefRecord cydaviaRecord = nfcNdef.Records[0];

                if (cydaviaRecord.Tnf != (short)NdefRecord.TnfMimeMedia)
                {
                    return cydaviaNfcTag;
                }

                string type = null;

                if (cydaviaRecord.Type != null)
                {
                    // When Type is null, type stays null, string.Equals fails and the result is
                    // UID-only.
                    type = Encoding.ASCII.GetString(cydaviaRecord.Type);
                }

                if (!string.Equals(type, _NdefPayloadType, StringComparison.OrdinalIgnoreCase))
                {
                    return cydaviaNfcTag;
                }

                // The payload is expected to look like {"locationUID":"<guid>"}, as written by
                // ToCydaviaNfcRecord.
                string jsonPayload = Encoding.ASCII.GetString(cydaviaRecord.Payload);

                // A payload of the JSON text "null" gives a null object. Dereferencing it throws,
                // which the catch turns into the UID-only tag.
                var cydaviaPayload = JsonConvert.DeserializeObject<CYDAVIAPayload>(jsonPayload);

                return new CYDAVIANfcTag() { Id = uid, LocationUID = cydaviaPayload.LocationUID };
            }
            catch (System.Exception exception)
            {
                return cydaviaNfcTag;
            }
        }

        /// <summary>
        /// Returns null for a null tag or a tag without LocationUID. Otherwise it returns a
        /// MIME-media record whose type is the ASCII of _NdefPayloadType, with no id and a JSON
        /// payload.
        /// </summary>
        public static NdefRecord ToCydaviaNfcRecord(CYDAVIANfcTag tag)
        {
            try
            {
                if (tag == null)
                {
                    return null;
                }

                if (!tag.LocationUID.HasValue)
                {
                    return null;
                }

                byte[] type = Encoding.ASCII.GetBytes(_NdefPayloadType);
                byte[] id = new byte[0];

                CYDAVIAPayload cydaviaPayload = new CYDAVIAPayload() { LocationUID = tag.LocationUID.Value };

                // JsonProperty names the field "locationUID", matching what ToCydaviaNfcTag
                // deserializes. A GUID serializes as plain hex digits and hyphens, so the ASCII
                // encoding below loses nothing.
                string jsonPayload = JsonConvert.SerializeObject(cydaviaPayload);

                byte[] payload = Encoding.ASCII.GetBytes(jsonPayload);

                return new NdefRecord(NdefRecord.TnfMimeMedia, type, id, payload);
            }
            catch (System.Exception exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte with no separators; for example, the bytes
        /// 0x04, 0xA1, 0x0F give "04A10F". Convert.ToString(byte, 16) gives lowercase with no
        /// padding, which is why ToUpper and the zero-prefix step follow.
        /// </summary>
        private static string _ToStringInvariantHEXADisplay(byte[] value)
        {
            if (value == null)
            {
                return null;
            }

            System.Text.StringBuilder result = new System.Text.StringBuilder(value.Length * 2);

            foreach (var item in value)
            {
                string itemHex = System.Convert.ToString(item, 16).ToUpper();

                if (itemHex.Length == 1)
                {
                    itemHex = "0" + itemHex;
                }

                result.Append(itemHex);
            }

            return result.ToString();
        }

        /// <summary>
        /// The arrays are stored as given, not copied, so later changes to them show through the
        /// properties.
        /// </summary>
        public CYDAVIANfcNdef(byte[] id, string[] techTypes, string type, int maxSize, bool isWritable, bool canMakeReadonly, CYDAVIANfcNdefRecord[] cachedRecords, CYDAVIANfcNdefRecord[] records)
        {
            Id = id;
            TechTypes = techTypes;
            Type = type;
            MaxSize = maxSize;
            IsWritable = isWritable;
            CanMakeReadOnly = canMakeReadonly;

            CachedRecords = cachedRecords;
            Records = records;
        }

        public byte[] Id { get; private set; }

        public string[] TechTypes { get; private set; }

        public string Type { get; private set; }

        public int MaxSize { get; private set; }

        public bool IsWritable { get; private set; }

        public bool CanMakeReadOnly { get; private set; }

        public CYDAVIANfcNdefRecord[] CachedRecords { get; private set; }

        public CYDAVIANfcNdefRecord[] Records { get; private set; }

        /// <summary>
        /// Holds the JSON shape shared by the NFC reader and writer.
        /// </summary>
        private class CYDAVIAPayload
        {
            [JsonProperty("locationUID")]
            public Guid LocationUID { get; set; }
        }
    }

    /// <summary>
    /// CYDAVIA Nfc Ndef Record
    /// </summary>
    public class CYDAVIANfcNdefRecord
    {
        /// <summary>
        /// Holds one NDEF record's fields. Tnf keeps the platform's type-name-format value, which
        /// ToCydaviaNfcTag compares against NdefRecord.TnfMimeMedia. The byte arrays are stored by
        /// reference.
        /// </summary>
        public CYDAVIANfcNdefRecord(short tnf, byte[] type, byte[] id, byte[] payload)
        {
            Tnf = tnf;

            Type = type;

            Id = id;

            Payload = payload;
        }

        public short Tnf { get; private set; }

        public byte[] Type { get; private set; }

        public byte[] Id { get; private set; }

        public byte[] Payload { get; private set; }
    }
}
