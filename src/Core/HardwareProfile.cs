/*
 * Holds three hardware identifier strings in an immutable record that compares by value, and can
 * be built from or split back into those strings in one fixed order.
 */
using System.Security.Cryptography;
using System.Management;
using Microsoft.Win32;
namespace Core
{
    public sealed record HardwareProfile
    {
        public string Uuid { get; init; }
        public string Board { get; init; }
        public string Disk { get; init; }

        public HardwareProfile(string uuid, string board, string disk) 
        {
            Uuid = uuid;
            Board = board;
            Disk = disk;
        }

        /// <summary>
        /// Lets callers write var (uuid, board, disk) = profile, with outputs in the same order as
        /// the constructor's parameters.
        /// </summary>
        public void Deconstruct(out string uuid, out string board, out string disk)
        {
            uuid = Uuid;
            board = Board;
            disk = Disk;
        }
    }
}
