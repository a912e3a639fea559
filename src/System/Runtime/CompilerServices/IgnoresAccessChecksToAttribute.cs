/*
 * Declares a repeatable assembly-level attribute that takes an assembly name and stores nothing.
 */
#nullable disable
#pragma warning disable

namespace System.Runtime.CompilerServices
{
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  internal sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute
  {
  }
}
