/*
 * Looks up strings by name from one static StringResourceRepository built over the executing
 * assembly and a fixed resource base name.
 */
using System.Reflection;
using VirtualInfrastructure.Utils;

namespace VmomiSupport 
{
	internal class Resource 
	{
		public static string GetStringUnsafe(string name)
		{
			return Resource.sStringResources.GetString(name);
		}
		
		private static StringResourceRepository sStringResources = 
			new StringResourceRepository("VirtualInfrastructure.VmomiSupport.Strings", Assembly.GetExecutingAssembly());
	}
}
