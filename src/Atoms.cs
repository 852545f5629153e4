/*
 * Keeps a process-wide static list of Atom records, each pairing a vertex count with an intention
 * string.
 */
using System;
using System.Collections.Generic;
using Rhino.UI;

namespace RenteTra
{
    public static class Atoms
    {
        public static List<Atom> atoms = new List<Atom>();
    }

    public class Atom
    {
        public int nverts;
        public string intention;
        public long time;

        public Atom(int nverts, string intention)
        {
            this.nverts = nverts;
            this.intention = intention;
            // Creation time in whole seconds since the Unix epoch.
            this.time = DateTimeOffset.Now.ToUnixTimeSeconds();
        }
    }
}
