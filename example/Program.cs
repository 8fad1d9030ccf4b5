// Example host: does the native host's part. It starts NetCache, takes the five functions that
// StartUp hands to the host back from the host stand-in (stubs/acme.c) and makes every call
// through them.
// Usage: NetCacheHost [;log-<id>] ASSEMBLY CLASS CALL...
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using NetCache;

static class Program
{
	[DllImport("acme.dll")]
	static extern IntPtr FindDlgt(string name);

	static T Export<T>(string name) where T : class
	{
		return (T)(object)Marshal.GetDelegateForFunctionPointer(FindDlgt(name), typeof(T));
	}

	// The native host finds StartUp and Shutdown by name.
	static int CallByName(string name, string message)
	{
		MethodInfo method = typeof(CLRControlModule).GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
		return (int)method.Invoke(null, new object[] { message });
	}

	// Comma-separated args: a whole number passes as an int, @N as the object under handle N,
	// a leading & by reference, anything else as text.
	static object[] ParseArgs(string text, out int[] passType)
	{
		string[] args = string.IsNullOrEmpty(text) ? new string[0] : text.Split(',');
		object[] items = new object[args.Length];
		passType = new int[args.Length];
		for (int i = 0; i < args.Length; i++)
		{
			string arg = args[i];
			int number;
			if (arg.StartsWith("&"))
			{
				passType[i] = 0x4000;
				arg = arg.Substring(1);
			}
			if (arg.StartsWith("@") && int.TryParse(arg.Substring(1), out number))
			{
				passType[i] |= 'E';
				items[i] = number;
			}
			else if (int.TryParse(arg, out number))
				items[i] = number;
			else
				items[i] = arg;
		}
		return items;
	}

	// [N.]Name(args): the handle N, the name and the args; a class is written the same way, without N.
	static readonly Regex CallPattern = new Regex(@"^(?:(\d+)\.)?([^(]+)(?:\((.*)\))?$");

	static string Show(object value)
	{
		return value == null ? "null" : value.ToString();
	}

	static int Main(string[] args)
	{
		string message = args.Length > 0 && args[0].StartsWith(";log") ? args[0] : "";
		if (message.Length > 0)
			args = args.Skip(1).ToArray();
		if (args.Length < 2)
		{
			Console.Error.WriteLine("usage: NetCacheHost [;log-<id>] ASSEMBLY CLASS CALL...");
			return 2;
		}
		Console.WriteLine("StartUp: " + CallByName("StartUp", message));
		var loadEntity = Export<CLRControlModule.LoadEntityDelegate>("LoadEntity");
		var loadNameSpaceClass = Export<CLRControlModule.LoadNameSpaceClassDelegate>("LoadNameSpaceClass");
		var execFunction = Export<CLRControlModule.ExecFunctionDelegate>("ExecFunction");
		var dispose = Export<CLRControlModule.AcuToNetDisposeDelegate>("AcuToNetDispose");
		var lastError = Export<CLRControlModule.GetLastErrorMessageDelegate>("GetLastErrorMessage");

		// ASSEMBLY: a name, name,version,culture,token[,module], or an XML description.
		string[] id = args[0].Split(',');
		string Part(int i) => i < id.Length ? id[i] : "";
		bool xml = args[0].EndsWith(".xml", StringComparison.Ordinal);
		uint handle = 0;
		int rc = xml ? loadEntity("", "", args[0], "", "", "", "", ref handle)
			: loadEntity(Part(0), Part(3), "", Part(1), Part(2), "", Part(4), ref handle);
		Console.WriteLine("LoadEntity: " + rc + " handle " + handle + ": " + lastError());

		if (rc == 0)
		{
			Match cls = CallPattern.Match(args[1]);
			int[] passType;
			object[] ctorArgs = ParseArgs(cls.Groups[3].Value, out passType);
			rc = loadNameSpaceClass(cls.Groups[2].Value, 0, 0, ref ctorArgs);
			Console.WriteLine("LoadNameSpaceClass: " + rc + ": " + lastError());
		}

		// CALL: [N.]Method(args), on the object under handle N or the class's object.
		for (int c = 2; rc == 0 && c < args.Length; c++)
		{
			Match call = CallPattern.Match(args[c]);
			uint target = call.Groups[1].Success ? uint.Parse(call.Groups[1].Value) : handle;
			string name = call.Groups[2].Value;
			int[] passType;
			object[] items = ParseArgs(call.Groups[3].Value, out passType);
			// The host reads a field by passing a null first item.
			if (items.Length == 0 && name.StartsWith("garrerenfld_get_"))
			{
				items = new object[1];
				passType = new int[1];
			}
			object[] retItems = new object[items.Length + 1];
			int result = execFunction(target, name, ref items, passType, passType.Length, ref retItems);
			Console.WriteLine(args[c] + ": " + result + " [" + string.Join(", ", retItems.Select(Show)) + "]: " + lastError());
		}

		Console.WriteLine("AcuToNetDispose: " + dispose(handle));
		int shutdown = CallByName("Shutdown", message);
		Console.WriteLine("Shutdown: " + shutdown);
		return shutdown;
	}
}
