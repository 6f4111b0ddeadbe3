// Plain stand-in for the VBA project model (Microsoft.Vbe.Interop is not served here): a workbook's
// modules and their code, in memory. Nothing is compiled; Application.Run reads the code to find a macro.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Vbe.Interop
{
    public enum vbext_ComponentType
    {
        vbext_ct_StdModule = 1
    }

    public class VBProject
    {
        public VBComponents VBComponents { get; } = new VBComponents();
    }

    public class VBComponents : IEnumerable
    {
        private readonly List<VBComponent> _components = new List<VBComponent>();

        /// <summary>A new module, named Module1, Module2... as the VBA editor names them.</summary>
        public VBComponent Add(vbext_ComponentType ComponentType)
        {
            int number = 1;
            while (_components.Any(c => c.Name == "Module" + number))
            {
                number++;
            }
            var component = new VBComponent { Name = "Module" + number };
            _components.Add(component);
            return component;
        }

        public void Remove(VBComponent VBComponent) => _components.Remove(VBComponent);

        public IEnumerator GetEnumerator() => _components.ToList().GetEnumerator();
    }

    public class VBComponent
    {
        public string Name { get; set; }

        public CodeModule CodeModule { get; } = new CodeModule();
    }

    public class CodeModule
    {
        internal string Code { get; private set; } = string.Empty;

        public void AddFromString(string String) => Code += String + "\n";
    }
}
