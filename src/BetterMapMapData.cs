/*
 * Splits a map data byte array into a native part and an optional trailing category block, reads
 * every pin row while noting where its type int sits, and can rebuild the array with rewritten pin
 * types. The constructor first looks for the trailer so that nativeLength covers only native
 * bytes, then reads the version header, unpacks the body according to shared and version, reads
 * the rows and matches metadata identities to them by index. Translate copies the body only when
 * some type changes; NativeWithMetadata then rebuilds the header or compression and calls Append
 * to write the category block again.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
namespace CrossModCompat
{
  // Parses Valheim's native map data, rewrites pin types in place and keeps
  // the BetterMap category metadata appended after the native bytes.
  internal sealed class BetterMapMapData {
    /// <summary>
    /// Magic marks the trailer. Append always writes MetadataVersion, while ReadMetadata accepts
    /// versions 1 and 2.
    /// </summary>
    private const int Magic = 1145982288, MetadataVersion = 2;
    private readonly byte[] input, body;
    /// <summary>
    /// tailStart is the outer read position after the body; for version 7 and up, the bytes from it
    /// to nativeLength are copied unchanged after the recompressed body.
    /// </summary>
    private readonly int version, nativeLength, tailStart;
    private readonly bool shared;
    internal bool HasMetadata { get; private set; }
    internal sealed class Identity {
      internal int Category;
      internal bool Automatic, Legacy;
      internal Identity(int category, bool automatic) : this(category, automatic, false) {}
      internal Identity(int category, bool automatic, bool legacy) {
        Category = category; Automatic = automatic; Legacy = legacy;
      }
    }
    internal sealed class Row {
      internal string Name = "", Author = "";
      internal UnityEngine.Vector3 Position;
      internal int Type, TypeOffset;
      internal long Owner;
      internal bool Checked;
      internal Identity Identity = new Identity(-1, false);
      /// <summary>
      /// A row whose type falls outside the slots range still matches a pin shown as Icon3; for
      /// example, Type 12 with 10 slots matches an Icon3 pin.
      /// </summary>
      internal bool Matches(Minimap.PinData pin, string author, int slots) {
        bool type = (int)pin.m_type == Type ||
          ((Type < 0 || Type >= slots) && pin.m_type == Minimap.PinType.Icon3);
        bool state = pin.m_ownerID == Owner && pin.m_checked == Checked;
        return pin.m_pos == Position && type && state && pin.m_name == Name &&
          author == Author;
      }
    }
    internal readonly List<Row> Rows = new List<Row>();
    /// <summary>
    /// With ignoreMetadata set, the whole input counts as native bytes and HasMetadata stays false.
    /// </summary>
    internal BetterMapMapData(byte[] input, bool shared, bool ignoreMetadata = false) {
      this.input = input; this.shared = shared; nativeLength = input.Length;
      Identity[] identities = ignoreMetadata ? null : ReadMetadata(input, out nativeLength);
      HasMetadata = identities != null;
      ZPackage package = new ZPackage(input);
      version = package.ReadInt();
      // Shared data accepts versions 1 to 3, and other data accepts versions 1 to 8.
      if (version < 1 || version > (shared ? 3 : 8)) {
        throw new NotSupportedException("Unsupported native map version " + version);
      }
      // Shared data is read straight from the outer package, so body is input and row offsets
      // point into input. Version 7 and up reads a compressed package. Older versions take the
      // nativeLength - 4 bytes that follow the version int.
      ZPackage content = shared || version >= 7 ? shared ? package : package.ReadCompressedPackage() :
        new ZPackage(package.ReadByteArray(nativeLength - 4));
      body = shared ? input : content.GetArray();
      tailStart = package.GetPos();
      ReadBody(content);
      if (identities != null) MergeIdentities(identities);
    }
    private void ReadBody(ZPackage package) {
      // In shared data the package spans the metadata too, so reading is capped at nativeLength.
      int limit = shared ? nativeLength : package.Size();
      int dimension = package.ReadInt();
      // Shared data holds dimension bytes; other data holds dimension squared, doubled from
      // version 5. For example, 2048 at version 8 gives 8,388,608 bytes, so long arithmetic is
      // used.
      long fixedLength = (shared ? dimension : (long)dimension * dimension) *
        (!shared && version >= 5 ? 2L : 1L);
      long explorationEnd = package.GetPos() + fixedLength;
      if (dimension < 0 || explorationEnd > limit) {
        throw new InvalidDataException("Map exploration length exceeds its body.");
      }
      package.SetPos((int)explorationEnd);
      if (version >= 2) ReadRows(package, limit);
    }
    private void ReadRows(ZPackage package, int limit) {
      int count = package.ReadInt();
      // 17 bytes is the smallest possible row (a one-byte empty string, a 12-byte vector and a
      // 4-byte type), so with 170 bytes left at most 10 rows are allowed.
      if (count < 0 || count > (limit - package.GetPos()) / 17)
        throw new InvalidDataException("Invalid native pin count.");
      for (int i = 0; i < count; i++) Rows.Add(ReadRow(package));
    }
    private Row ReadRow(ZPackage package) {
      Row row = new Row();
      if (shared) row.Owner = package.ReadLong();
      row.Name = package.ReadString(); row.Position = package.ReadVector3();
      // The offset is recorded before the type is read so that Translate can overwrite those four
      // bytes in place.
      row.TypeOffset = package.GetPos(); row.Type = package.ReadInt();
      if (shared || version >= 3) row.Checked = package.ReadBool();
      if (!shared && version >= 6) row.Owner = package.ReadLong();
      if ((shared && version >= 3) || (!shared && version >= 8)) row.Author = package.ReadString();
      return row;
    }
    private void MergeIdentities(Identity[] identities) {
      // Identities are paired with rows by position, so the two counts must be equal.
      if (identities.Length != Rows.Count)
        throw new InvalidDataException("BetterMap metadata pin count disagrees with the native body.");
      for (int i = 0; i < Rows.Count; i++) Rows[i].Identity = identities[i];
    }
    /// <summary>
    /// typeFor maps a category to the type to write; null keeps the row as it is. If nothing
    /// changes, the input array itself is returned.
    /// </summary>
    internal byte[] Translate(Func<int, Minimap.PinType?> typeFor) {
      byte[] patched = null;
      foreach (Row row in Rows) {
        if (row.Identity.Category < 0) continue;
        Minimap.PinType? wire = typeFor(row.Identity.Category);
        if (!wire.HasValue || (int)wire.Value == row.Type) continue;
        // For shared data the copy stops at nativeLength so the old trailer is left out;
        // NativeWithMetadata appends it again.
        if (patched == null) patched = Slice(body, 0, shared ? nativeLength : body.Length);
        Array.Copy(BitConverter.GetBytes((int)wire.Value), 0, patched, row.TypeOffset, 4);
        // Updating Type means a later call compares against the newly written value.
        row.Type = (int)wire.Value;
      }
      return patched == null ? input : NativeWithMetadata(patched);
    }
    private byte[] NativeWithMetadata(byte[] payload) {
      byte[] native;
      if (shared) {
        native = payload;
      } else {
        ZPackage header = new ZPackage(); header.Write(version);
        if (version >= 7) {
          header.WriteCompressed(new ZPackage(payload));
          native = Join(header.GetArray(), Slice(input, tailStart, nativeLength - tailStart));
        } else native = Join(header.GetArray(), payload);
      }
      // Metadata is written again only if the input had it, taken from the current row identities.
      return HasMetadata ? Append(native,
        Rows.Select(r => r.Identity).ToArray()) : native;
    }
    internal static byte[] Append(byte[] native, Identity[] identities) {
      // Layout: version, count, then 6 bytes per identity, followed by the block length and Magic.
      ZPackage metadata = new ZPackage(); metadata.Write(MetadataVersion); metadata.Write(identities.Length);
      foreach (Identity identity in identities) {
        bool badCategory = identity.Category != -1 && !BetterMapAccess.SerializableCategory(identity.Category);
        bool badAutomatic = identity.Automatic && identity.Category < 0;
        // Legacy entries must have no category and must not be automatic.
        bool badLegacy = identity.Legacy && (identity.Category >= 0 || identity.Automatic);
        if (badCategory || badAutomatic || badLegacy) {
          throw new InvalidDataException("Invalid category metadata.");
        }
        metadata.Write(identity.Category); metadata.Write(identity.Automatic);
        metadata.Write(identity.Legacy);
      }
      byte[] array = metadata.GetArray();
      ZPackage tail = new ZPackage(); tail.Write(array.Length); tail.Write(Magic);
      return Join(native, array, tail.GetArray());
    }
    private static Identity[] ReadMetadata(byte[] input, out int nativeLength) {
      nativeLength = input.Length;
      if (input.Length < 8 || BitConverter.ToInt32(input, input.Length - 4) != Magic) return null;
      int length = BitConverter.ToInt32(input, input.Length - 8);
      // A length of at least 8 covers version and count; the upper bound leaves at least 4 bytes
      // for the native version int.
      if (length < 8 || length > input.Length - 12)
        throw new InvalidDataException("Invalid BetterMap metadata length.");
      ZPackage package = new ZPackage(Slice(input, input.Length - 8 - length, length));
      int version = package.ReadInt();
      if (version != 1 && version != 2) throw new NotSupportedException("Unsupported BetterMap pin metadata version.");
      // Version 1 entries use 5 bytes and version 2 entries use 6; for example, 3 entries at
      // version 2 need 8 + 18 = 26.
      int count = package.ReadInt(); long expected = 8L + (version == 1 ? 5L : 6L) * count;
      if (count < 0 || expected != length) throw new InvalidDataException("Invalid BetterMap metadata count.");
      Identity[] result = new Identity[count];
      for (int i = 0; i < count; i++) result[i] = ReadIdentity(package, version);
      // The native part excludes both the block and its 8-byte trailer.
      nativeLength = input.Length - 8 - length;
      return result;
    }
    private static Identity ReadIdentity(ZPackage package, int metadataVersion) {
      int category = package.ReadInt();
      // The short-circuit && means no legacy byte is read for version 1.
      bool automatic = package.ReadBool(), legacy = metadataVersion >= 2 && package.ReadBool();
      bool badCategory = category != -1 && !BetterMapAccess.SerializableCategory(category);
      bool badAutomatic = automatic && category < 0;
      bool badLegacy = legacy && (category >= 0 || automatic);
      if (badCategory || badAutomatic || badLegacy) {
        throw new InvalidDataException("Invalid BetterMap category metadata.");
      }
      return new Identity(category, automatic, legacy);
    }
    private static byte[] Slice(byte[] source, int start, int length) {
      byte[] result = new byte[length];
      System.Buffer.BlockCopy(source, start, result, 0, length);
      return result;
    }
    private static byte[] Join(params byte[][] parts) {
      // The result is sized from the total of all parts, and each part is copied in order at a
      // running offset.
      byte[] result = new byte[parts.Sum(p => p.Length)]; int offset = 0;
      foreach (byte[] part in parts) { Array.Copy(part, 0, result, offset, part.Length); offset += part.Length; }
      return result;
    }
  }
}
