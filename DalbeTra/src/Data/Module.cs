/*
 * Abstract base for a module tied to one identifier; each subclass decides what text ScriptAsAlter
 * produces.
 */
using DalbeTra.Model;

namespace DalbeTra.Data
{
    /// <summary>
    /// Represents an SQL or CLR module.
    /// </summary>
    public abstract class Module
    {
        public abstract string ScriptAsAlter();

        protected Module(Identifier identifier)
        {
            Identifier = identifier;
        }

        public Identifier Identifier { get; }
    }
}
