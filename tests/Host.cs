using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace NetCache.Tests
{
	// Does the native host's part: starts NetCache and makes every call through the functions
	// that StartUp hands to the host stand-in (stubs/acme.c).
	static class Host
	{
		public const string Self = "NetCache.Tests";

		[DllImport("acme.dll")]
		public static extern IntPtr FindDlgt(string name);

		// Set before any StartUp with ";log": whether a trace file appeared while logging was off.
		public static readonly bool TraceWrittenWhileOff;

		public static readonly CLRControlModule.LoadEntityDelegate LoadEntity;
		public static readonly CLRControlModule.LoadNameSpaceClassDelegate LoadNameSpaceClass;
		public static readonly CLRControlModule.ExecFunctionDelegate ExecFunction;
		public static readonly CLRControlModule.AcuToNetDisposeDelegate AcuToNetDispose;
		public static readonly CLRControlModule.GetLastErrorMessageDelegate GetLastErrorMessage;

		static Host()
		{
			File.Delete("NetTraceFile.txt");
			CLRControlModule.StartUp("");
			TraceWrittenWhileOff = File.Exists("NetTraceFile.txt");
			LoadEntity = Export<CLRControlModule.LoadEntityDelegate>("LoadEntity");
			LoadNameSpaceClass = Export<CLRControlModule.LoadNameSpaceClassDelegate>("LoadNameSpaceClass");
			ExecFunction = Export<CLRControlModule.ExecFunctionDelegate>("ExecFunction");
			AcuToNetDispose = Export<CLRControlModule.AcuToNetDisposeDelegate>("AcuToNetDispose");
			GetLastErrorMessage = Export<CLRControlModule.GetLastErrorMessageDelegate>("GetLastErrorMessage");
		}

		public static T Export<T>(string name) where T : class
		{
			IntPtr function = FindDlgt(name);
			Assert.NotEqual(IntPtr.Zero, function);
			return (T)(object)Marshal.GetDelegateForFunctionPointer(function, typeof(T));
		}

		// The native host finds StartUp and Shutdown by name.
		public static int CallByName(string name, string message)
		{
			MethodInfo method = typeof(CLRControlModule).GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
			return (int)method.Invoke(null, new object[] { message });
		}

		public static int Load(string name, out uint handle, string token = "", string version = "", string culture = "", string filePath = "")
		{
			handle = 0;
			return LoadEntity(name, token, filePath, version, culture, "", "", ref handle);
		}

		// Loads this assembly and creates NetCache.Tests.<cls> in its record.
		public static uint Create(string cls, params object[] args)
		{
			uint handle;
			Assert.Equal(0, Load(Self, out handle));
			Assert.Equal(0, LoadNameSpaceClass(Self + "." + cls, 0, 0, ref args));
			return handle;
		}

		// Calls with pass type 0 for every item; retItems has one slot per item and the return value last.
		public static int Exec(uint handle, string name, out object[] retItems, params object[] items)
		{
			return Exec(handle, name, new int[items.Length], out retItems, items);
		}

		public static int Exec(uint handle, string name, int[] passType, out object[] retItems, params object[] items)
		{
			retItems = new object[items.Length + 1];
			return ExecFunction(handle, name, ref items, passType, passType.Length, ref retItems);
		}
	}

	public enum Kind { Savings, Checking }

	// The class that the tests' calls reach, loaded through LoadEntity like any other.
	public class Account
	{
		public string Owner = "nobody";
		public int Balance;

		public Account() { }
		public Account(int balance)
		{
			if (balance < 0) throw new ArgumentException("negative balance");
			Balance = balance;
		}
		public Account(string owner, int balance) { Owner = owner; Balance = balance; }

		// The int overload comes first, so a text argument has to pass it by.
		public int Deposit(int amount) { return Balance += amount; }
		public string Deposit(string note) { return "note " + note; }
		public string Describe(Kind kind) { return kind.ToString(); }
		public void Double(ref int value) { value *= 2; }
		public int Add_Interest() { return Balance += Balance / 10; }
		public void Fail() { throw new InvalidOperationException("overdrawn"); }
		public Account Open(string owner) { return new Account(owner, 0); }
		public int Transfer(Account to, int amount) { Balance -= amount; return to.Deposit(amount); }
		public int Merge(object other) { return Balance += ((Account)other).Balance; }
		public static string Bank() { return "NetCache bank"; }
	}
}
