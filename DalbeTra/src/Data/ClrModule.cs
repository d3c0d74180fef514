/*
 * Describes a module implemented in a CLR assembly. Instead of a script, ScriptAsAlter returns
 * four comment lines naming the assembly, class and method, joined by CRLF with no trailing break.
 */
using DalbeTra.Model;

namespace DalbeTra.Data
{
    public class ClrModule : Module
    {
        public ClrModule(Identifier identifier) : base(identifier)
        {
        }

        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string MethodName { get; set; }

        public override string ScriptAsAlter()
        {
            return $"-- {Identifier.QuotedName} is defined in\r\n" +
                   $"-- assembly: {AssemblyName}\r\n" +
                   $"-- class:    {ClassName}\r\n" +
                   $"-- method:   {MethodName}";
        }
    }
}
