// Stand-in for Android.Nfc and Android.Nfc.Tech of Mono.Android: one adapter with foreground
// dispatch, and tags kept in memory whose NDEF message is held as encoded NDEF bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Android.App;
using Android.Content;
using Android.Nfc.Tech;
using Android.OS;
using Android.Runtime;

namespace Android.Nfc
{
    public class FormatException : Java.Lang.Throwable { public FormatException(string message) : base(message) { } }
    public class TagLostException : Java.IO.IOException { public TagLostException(string message) : base(message) { } }

    public class NdefRecord : Java.Lang.Object
    {
        public const short TnfEmpty = 0, TnfMimeMedia = 2;
        readonly byte[] _type, _id, _payload;

        public NdefRecord(short tnf, byte[] type, byte[] id, byte[] payload)
        {
            // Only the TNF_EMPTY rule is checked here; Android also rejects a TNF outside 0 to 7
            // and the type, id and payload combinations that the TNF forbids.
            if (tnf == TnfEmpty && (type.Length > 0 || id.Length > 0 || payload.Length > 0)) throw new ArgumentException("unexpected data in TNF_EMPTY record");
            Tnf = tnf; _type = type ?? new byte[0]; _id = id ?? new byte[0]; _payload = payload ?? new byte[0];
        }

        public short Tnf { get; }
        public byte[] GetTypeInfo() => _type;
        public byte[] GetId() => _id;
        public byte[] GetPayload() => _payload;
    }

    public class NdefMessage : Java.Lang.Object, IParcelable
    {
        readonly NdefRecord[] _records;
        public NdefMessage(NdefRecord[] records)
        {
            if (records.Length == 0) throw new ArgumentException("must have at least one record");
            _records = records;
        }

        /// <summary>Parses NDEF bytes: header (MB ME CF SR IL TNF), lengths, type, id, payload.</summary>
        public NdefMessage(byte[] data)
        {
            var records = new List<NdefRecord>();
            var r = new BinaryReader(new MemoryStream(data));
            try
            {
                while (true)
                {
                    var header = r.ReadByte();
                    int typeLength = r.ReadByte();
                    // Chunked records (CF flag) are read as separate records here, whereas Android
                    // joins their payloads into one record.
                    int payloadLength = (header & 0x10) != 0 ? r.ReadByte() : (r.ReadByte() << 24 | r.ReadByte() << 16 | r.ReadByte() << 8 | r.ReadByte());
                    int idLength = (header & 0x08) != 0 ? r.ReadByte() : 0;
                    records.Add(new NdefRecord((short)(header & 0x07), r.ReadBytes(typeLength), r.ReadBytes(idLength), r.ReadBytes(payloadLength)));
                    if ((header & 0x40) != 0) break;
                }
            }
            catch (EndOfStreamException) { throw new FormatException("expected ME flag"); }
            _records = records.ToArray();
        }

        public NdefRecord[] GetRecords() => _records;

        public byte[] ToByteArray()
        {
            var s = new MemoryStream();
            for (int i = 0; i < _records.Length; i++)
            {
                var rec = _records[i];
                bool sr = rec.GetPayload().Length < 256, il = rec.GetId().Length > 0;
                s.WriteByte((byte)((i == 0 ? 0x80 : 0) | (i == _records.Length - 1 ? 0x40 : 0) | (sr ? 0x10 : 0) | (il ? 0x08 : 0) | rec.Tnf));
                s.WriteByte((byte)rec.GetTypeInfo().Length);
                var length = rec.GetPayload().Length;
                if (sr) s.WriteByte((byte)length); else s.Write(new[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length });
                if (il) s.WriteByte((byte)rec.GetId().Length);
                s.Write(rec.GetTypeInfo()); s.Write(rec.GetId()); s.Write(rec.GetPayload());
            }
            return s.ToArray();
        }
    }

    /// <summary>A tag in memory: its id, techs, capacity and NDEF bytes (null when unformatted).</summary>
    public class Tag : Java.Lang.Object, IParcelable
    {
        internal byte[] Id, Ndef;
        internal int Capacity = 137;
        internal bool ReadOnly, Formatted = true;
        public Tag(byte[] id, byte[] ndef, int capacity, bool readOnly, bool formatted) { Id = id; Ndef = ndef; Capacity = capacity; ReadOnly = readOnly; Formatted = formatted; }
        public byte[] GetId() => Id;
        public string[] GetTechList() => new[] { "android.nfc.tech.NfcA", Formatted ? "android.nfc.tech.Ndef" : "android.nfc.tech.NdefFormatable" };
    }

    public class NfcAdapter : Java.Lang.Object
    {
        public const string ActionNdefDiscovered = "android.nfc.action.NDEF_DISCOVERED";
        public const string ActionTechDiscovered = "android.nfc.action.TECH_DISCOVERED";
        public const string ActionTagDiscovered = "android.nfc.action.TAG_DISCOVERED";
        public const string ExtraTag = "android.nfc.extra.TAG";
        public const string ExtraNdefMessages = "android.nfc.extra.NDEF_MESSAGES";
        public const string ExtraId = "android.nfc.extra.ID";

        public static Dictionary<string, Tag> Tags { get; } = new Dictionary<string, Tag>();
        internal static (Activity Activity, PendingIntent Intent, IntentFilter[] Filters, string[][] TechLists) Dispatch;

        public static NfcAdapter GetDefaultAdapter(Context context) => AndroidSystem.NfcPresent ? new NfcAdapter() : null;
        public bool IsEnabled => AndroidSystem.NfcEnabled;

        public void EnableForegroundDispatch(Activity activity, PendingIntent intent, IntentFilter[] filters, string[][] techLists)
        {
            if (!activity.Resumed) throw new Java.Lang.IllegalStateException("Foreground dispatch can only be enabled when your activity is resumed");
            Dispatch = (activity, intent, filters, techLists);
            AndroidSystem.Print($"[system] NFC foreground dispatch enabled for {activity.GetType().Name}: {filters?.Length ?? 0} filters, tech lists [{string.Join("; ", (techLists ?? new string[0][]).Select(t => string.Join(",", t)))}]");
        }

        public void DisableForegroundDispatch(Activity activity)
        {
            if (!activity.Resumed) throw new Java.Lang.IllegalStateException("You must disable foreground dispatching while your activity is still resumed");
            if (Dispatch.Activity == activity) { Dispatch = default; AndroidSystem.Print("[system] NFC foreground dispatch disabled"); }
        }

        /// <summary>The tag comes near the device: NDEF_DISCOVERED when a filter takes the first
        /// record's MIME type, else TECH_DISCOVERED when a tech list is within the tag's techs,
        /// else TAG_DISCOVERED when a filter asks for it.</summary>
        public static void Discover(Tag tag)
        {
            if (!AndroidSystem.NfcPresent || !AndroidSystem.NfcEnabled) { AndroidSystem.Print("[system] NFC is off: the tag is not read"); return; }
            var d = Dispatch;
            if (d.Activity == null) { AndroidSystem.Print("[system] no app takes the tag"); return; }
            var filters = d.Filters ?? new IntentFilter[0];
            var message = tag.Ndef == null ? null : new NdefMessage(tag.Ndef);
            var first = message?.GetRecords()[0];
            var mime = first?.Tnf == NdefRecord.TnfMimeMedia ? Encoding.ASCII.GetString(first.GetTypeInfo()).ToLowerInvariant() : null;
            string action = null;
            if (mime != null && filters.Any(f => f.HasAction(ActionNdefDiscovered) && f.HasDataType(mime))) action = ActionNdefDiscovered;
            else if (filters.Any(f => f.HasAction(ActionTechDiscovered)) && (d.TechLists ?? new string[0][]).Any(l => l.All(tag.GetTechList().Contains))) action = ActionTechDiscovered;
            else if (filters.Length == 0 || filters.Any(f => f.HasAction(ActionTagDiscovered))) action = ActionTagDiscovered;
            if (action == null) { AndroidSystem.Print("[system] no filter takes the tag"); return; }
            AndroidSystem.Print($"[system] NFC {action} to {d.Activity.GetType().Name}");
            var fillIn = new Intent(action);
            fillIn.PutExtra(ExtraTag, (object)tag);
            fillIn.PutExtra(ExtraId, (object)tag.Id);
            if (message != null) fillIn.PutExtra(ExtraNdefMessages, (object)new IParcelable[] { message });
            d.Intent.Send(fillIn);
        }
    }
}

namespace Android.Nfc.Tech
{
    [Register("android.nfc.tech.Ndef")]
    public class Ndef : Java.Lang.Object
    {
        NdefMessage _cached;
        bool _connected;

        public static Ndef Get(Tag tag) => tag != null && tag.Formatted ? new Ndef { Tag = tag, _cached = tag.Ndef == null ? null : new NdefMessage(tag.Ndef) } : null;

        public Tag Tag { get; private set; }
        public NdefMessage CachedNdefMessage => _cached;
        /// <summary>
        /// Always type 2 in this stub; Android reports the NDEF type of the tag that was read.
        /// </summary>
        public string Type => "org.nfcforum.ndef.type2";
        public int MaxSize => Tag.Capacity;
        public bool IsWritable => !Tag.ReadOnly;
        public bool CanMakeReadOnly() => !Tag.ReadOnly;
        public void Connect() { _connected = true; }
        public void Close() { _connected = false; }

        /// <summary>
        /// Always succeeds here; Android returns false when the tag cannot be made read-only.
        /// </summary>
        public bool MakeReadOnly()
        {
            _CheckConnected();
            Tag.ReadOnly = true;
            AndroidSystem.Print("[system] tag made read-only");
            return true;
        }

        public void WriteNdefMessage(NdefMessage msg)
        {
            _CheckConnected();
            var bytes = msg.ToByteArray();
            if (Tag.ReadOnly) throw new Java.IO.IOException("Tag is read-only");
            if (bytes.Length > Tag.Capacity) throw new Java.IO.IOException("Message too large");
            Tag.Ndef = bytes;
            AndroidSystem.Print($"[system] tag written: {bytes.Length} bytes");
        }

        void _CheckConnected() { if (!_connected) throw new Java.Lang.IllegalStateException("Call connect() first!"); }
    }

    [Register("android.nfc.tech.NdefFormatable")]
    public class NdefFormatable : Java.Lang.Object
    {
        Tag _tag;
        public static NdefFormatable Get(Tag tag) => tag != null && !tag.Formatted ? new NdefFormatable { _tag = tag } : null;
        /// <summary>
        /// Connect does nothing, and Format below never checks for it, whereas Android's Format
        /// throws IllegalStateException when not connected.
        /// </summary>
        public void Connect() { }
        public void Close() { }

        public void Format(NdefMessage firstMessage)
        {
            var bytes = firstMessage.ToByteArray();
            if (bytes.Length > _tag.Capacity) throw new Java.IO.IOException("Message too large");
            _tag.Formatted = true;
            _tag.Ndef = bytes;
            AndroidSystem.Print($"[system] tag formatted with {bytes.Length} bytes");
        }
    }
}
