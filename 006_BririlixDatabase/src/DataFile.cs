/*
 * Binary data under a string Id the caller supplies; RunInitializer deletes rows not accessed for
 * a month.
 */
using System;

namespace Bririlix.Database
{
    public class DataFile
    {
        public string Id { get; set; }

        public byte[] Data { get; set; }

        public DateTime LastAccessed { get; set; }

        public DateTime Created { get; set; }
    }
}
