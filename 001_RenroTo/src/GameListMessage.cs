/*
 * Decodes a binary game list into IconItem records. Parse reads a version byte (1 or 2) and a
 * little-endian UInt32 game count. For each game it then reads a UInt16 id, in version 2 a UInt16
 * category count and that many UInt16 category ids, and then length-prefixed UTF-8 name, link and
 * icon bytes. Reader walks the buffer with bounds checks that throw InvalidDataException, and
 * LoadIcon turns the icon bytes into a frozen bitmap frame or null.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenroTo;

internal static class GameListMessage
{
    public static IReadOnlyList<IconItem> Parse(byte[] data)
    {
        var reader = new Reader(data);
        var version = reader.ReadByte();
        if (version is < 1 or > 2)
        {
            throw new InvalidDataException($"지원하지 않는 게임 목록 버전입니다. ({version})");
        }
        var count = reader.ReadUInt32();
        // Caps the list at 10000 games before the count is used as list capacity; category counts
        // are capped at 1000 in the same way.
        if (count > 10000)
        {
            throw new InvalidDataException("게임 개수가 너무 많습니다.");
        }
        var result = new List<IconItem>((int)count);
        for (var i = 0u; i < count; i++)
        {
            var id = reader.ReadUInt16();
            // Version 1 carries no categories, so its games get an empty set; duplicate ids in
            // version 2 collapse into one entry.
            var categoryIds = new HashSet<ushort>();
            if (version >= 2)
            {
                var categoryCount = reader.ReadUInt16();
                if (categoryCount > 1000)
                {
                    throw new InvalidDataException("게임 카테고리 개수가 너무 많습니다.");
                }
                for (var category = 0; category < categoryCount; category++)
                {
                    categoryIds.Add(reader.ReadUInt16());
                }
            }
            var name = reader.ReadString();
            var link = reader.ReadString();
            var iconBytes = reader.ReadBytes();
            result.Add(new IconItem(id, name, link, LoadIcon(iconBytes), categoryIds, null, false));
        }
        return result;
    }

    private static ImageSource? LoadIcon(byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return null;
        }
        try
        {
            using var stream = new MemoryStream(bytes, false);
            // Picks the frame closest to 32×32 by summed width and height distance. OrderBy is
            // stable, so on a tie the earlier frame wins: 16×16 and 48×48 are both 32 away. OnLoad
            // decodes immediately, so the stream can be disposed afterwards.
            var bestFrame = BitmapDecoder
                .Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
                .Frames
                .OrderBy(static image => Math.Abs(image.PixelWidth - 32) + Math.Abs(image.PixelHeight - 32))
                .First();
            // Frozen so the image can be used from threads other than the one that parsed it.
            bestFrame.Freeze();
            return bestFrame;
        }
        catch
        {
            // Any decoding failure just leaves the game without an icon instead of failing the
            // whole list.
            return null;
        }
    }

    private ref struct Reader(byte[] data)
    {
        private readonly ReadOnlySpan<byte> data = data;
        private int position;

        public byte ReadByte()
        {
            EnsureAvailable(1);
            return data[position++];
        }

        public ushort ReadUInt16()
        {
            EnsureAvailable(2);
            var value = BinaryPrimitives.ReadUInt16LittleEndian(data[position..]);
            position += 2;
            return value;
        }

        public uint ReadUInt32()
        {
            EnsureAvailable(4);
            var value = BinaryPrimitives.ReadUInt32LittleEndian(data[position..]);
            position += 4;
            return value;
        }

        public byte[] ReadBytes()
        {
            var length = ReadLength();
            EnsureAvailable(length);
            var value = data.Slice(position, length).ToArray();
            position += length;
            return value;
        }

        public string ReadString()
        {
            var length = ReadLength();
            EnsureAvailable(length);
            var value = Encoding.UTF8.GetString(data.Slice(position, length));
            position += length;
            return value;
        }

        private void EnsureAvailable(int length)
        {
            // Written as position > Length - length so that position + length cannot overflow.
            if (length < 0 || position > data.Length - length)
            {
                throw new InvalidDataException("게임 목록 데이터가 올바르지 않습니다.");
            }
        }

        /// <summary>
        /// Big-endian variable-length prefix. A first byte of the form 0xxxxxxx gives 0..127 by
        /// itself. A 10xxxxxx byte plus one more byte gives 14 bits, e.g. 0x81 0x05 = 261. An
        /// 11xxxxxx byte plus three more bytes gives 30 bits, e.g. 0xC0 0x01 0x00 0x00 = 65536. The
        /// top byte keeps only 6 bits, so the result is never negative.
        /// </summary>
        private int ReadLength()
        {
            var first = ReadByte();
            if ((first & 0x80) == 0)
            {
                return first;
            }
            if ((first & 0xc0) == 0x80)
            {
                return ((first & 0x3f) << 8) | ReadByte();
            }
            EnsureAvailable(3);
            var value = ((first & 0x3f) << 24) | (data[position] << 16) | (data[position + 1] << 8) | data[position + 2];
            position += 3;
            return value;
        }
    }
}
