using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using Xunit;

namespace Q_Midi.Tests.ViewModel
{
    public class ZzProbe
    {
        [Fact]
        public void Probe()
        {
            var sb = new StreamWriter("/tmp/tv_probe.txt") { AutoFlush = true };
            Assembly asm = typeof(Q_Midi.ViewModel.MBT).Assembly;
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); sb.WriteLine("TYPELOADEX " + ex.LoaderExceptions.Length); foreach (var le in ex.LoaderExceptions) sb.WriteLine("LE " + Root(le)); }
            foreach (Type t in types.Where(x => ((x.Namespace ?? "") + "$").StartsWith(Environment.GetEnvironmentVariable("TV_NS") ?? "Q_Midi.ViewModel")).OrderBy(x => x.FullName))
            {
                string status = "";
                try {
                try { RuntimeHelpers.RunClassConstructor(t.TypeHandle); } catch (Exception e) { status += " CCTOR:" + Root(e); }
                if (!t.IsAbstract && !t.IsInterface && !t.ContainsGenericParameters && t.IsClass)
                {
                    try { FormatterServices.GetUninitializedObject(t); } catch (Exception e) { status += " UNINIT:" + Root(e); }
                    var ctor = t.GetConstructor(Type.EmptyTypes);
                    if (ctor != null && Environment.GetEnvironmentVariable("TV_NEW") == "1")
                    {
                        try { sb.WriteLine("NEWTRY " + t.FullName); Activator.CreateInstance(t); status += " NEW:ok"; } catch (Exception e) { status += " NEW:" + Root(e); }
                    }
                }
                } catch (Exception e) { status += " OUTER:" + Root(e); }
                sb.WriteLine("TYPE " + t.FullName + status);
                MethodBase[] ms;
                try { ms = t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Cast<MethodBase>().Concat(t.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)).ToArray(); }
                catch (Exception e) { sb.WriteLine("  METHODS:" + Root(e)); continue; }
                foreach (var m in ms)
                {
                    sb.Write("");
                    if (m.IsAbstract || m.ContainsGenericParameters) continue;
                    try { RuntimeHelpers.PrepareMethod(m.MethodHandle); sb.WriteLine("  ok " + m.Name); }
                    catch (Exception e) { sb.WriteLine("  FAIL " + m.Name + " " + Root(e)); }
                }
            }
            sb.Close();
        }

        static string Root(Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            return e.GetType().Name + ":" + e.Message.Replace("\n", " ").Substring(0, Math.Min(120, e.Message.Length));
        }
    }
}
