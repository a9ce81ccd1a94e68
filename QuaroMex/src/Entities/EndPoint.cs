/*
 * Pairs a resource URL with an integer version number.
 */
using System;

namespace QuaroMex.Entities
{
    public class Endpoint
    {
        public string ResourceUrl { get; set; }

        public int Version { get; set; }
    }
}
