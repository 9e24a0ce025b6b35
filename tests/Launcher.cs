using System.Reflection;

namespace WelriRia.Tests
{
    // Acesso aos membros privados do Form1, como o programa os junta.
    static class Launcher
    {
        public static T Field<T>(object target, string name)
        {
            return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
        }
    }
}
