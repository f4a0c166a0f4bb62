/*
 * Parses a byte blob made of a 4-byte room count followed by fixed 28-byte records, each a room
 * hash and six floats (position X/Y/Z, then rotation X/Y/Z), capped at 512 records. TryOpen checks
 * the size and the count, then hands back a reader positioned at the first record, and ReadRoom
 * reads one record per call. For example, 60 bytes pass the length check and then need a count of
 * exactly 2. On success the caller owns the reader and must dispose it.
 */
using System.IO;

namespace UniqueLootControl
{
    internal static class SavedChestRooms
    {
        internal const int MaxRooms = 512;
        private const int RoomBytes = 28;

        internal static bool TryOpen(byte[] data, out BinaryReader reader, out int count)
        {
            reader = null;
            count = 0;
            if (data == null || data.Length < 4 || (data.Length - 4) % RoomBytes != 0 ||
                data.Length > 4 + MaxRooms * RoomBytes) { return false; }
            var opened = new BinaryReader(new MemoryStream(data, false));
            count = opened.ReadInt32();
            if (count <= 0 || count != (data.Length - 4) / RoomBytes) {
                opened.Dispose();
                return false;
            }
            reader = opened;
            return true;
        }

        internal static (int Hash, float X, float Y, float Z, float RotationX, float RotationY,
            float RotationZ) ReadRoom(BinaryReader reader) => (reader.ReadInt32(),
                reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(),
                reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    }
}
