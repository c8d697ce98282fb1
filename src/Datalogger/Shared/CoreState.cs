using System.Collections.Generic;

namespace ZenlaLor.Datalogger.Shared
{
    // Indholdet af app-core/current.json: den aktive, forrige, ventende og afprøvede kerne
    // og de versioner der er fejlet på denne PC.
    internal sealed class CoreState
    {
        public string Current, Previous, Staged, Trying;
        public int Tries;
        public List<string> Bad = new List<string>();
    }
}
