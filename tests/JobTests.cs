using System;
using System.IO;
using Xunit;

namespace NetCache.Tests
{
	public class StartTests
	{
		[Fact]
		public void StartUpHandsTheFiveFunctionsToTheHostAndLogsOnlyWhenAsked()
		{
			// Host read this right after StartUp(""), having deleted the trace file first, so it
			// shows that an empty message wrote no trace.
			Assert.False(Host.TraceWrittenWhileOff);
			// Deleting first means the read below sees only the file this StartUp writes; the text
			// after ";log-" ends up in the file name.
			File.Delete("NetTraceFilestart.txt");

			Assert.Equal(0, Host.CallByName("StartUp", ";log-start"));
			Assert.Equal("LoadEntity", Host.Export<CLRControlModule.LoadEntityDelegate>("LoadEntity").Method.Name);
			Assert.Equal("LoadNameSpaceClass", Host.Export<CLRControlModule.LoadNameSpaceClassDelegate>("LoadNameSpaceClass").Method.Name);
			Assert.Equal("ExecFunction", Host.Export<CLRControlModule.ExecFunctionDelegate>("ExecFunction").Method.Name);
			Assert.Equal("AcuToNetDispose", Host.Export<CLRControlModule.AcuToNetDisposeDelegate>("AcuToNetDispose").Method.Name);
			Assert.Equal("No Error", Host.Export<CLRControlModule.GetLastErrorMessageDelegate>("GetLastErrorMessage")());
			string text = File.ReadAllText("NetTraceFilestart.txt");
			Assert.Contains("ExecFunction - export successful", text);
			Assert.Contains("Startup successfull.", text);
		}
	}

	public class LoadTests
	{
		[Fact]
		public void LoadEntityByNameIdentityXmlAndHostFolderGivesNewHandles()
		{
			uint first, second;
			// Each successful LoadEntity gives a larger handle than the one before it.
			Assert.Equal(0, Host.Load(Host.Self, out first));
			Assert.Equal("No Error", Host.GetLastErrorMessage());
			Assert.Equal(0, Host.Load("System.Xml", out second, "b77a5c561934e089", "4.0.0.0", "neutral"));
			Assert.True(second > first);

			string xml = Path.GetFullPath("identity.xml");
			// The XML description carries the same identity fields as the separate arguments.
			File.WriteAllText(xml, "<Entity><Assembly>System.Xml</Assembly><Version>4.0.0.0</Version><Culture>neutral</Culture><StrongName>b77a5c561934e089</StrongName></Entity>");
			uint handle;
			Assert.Equal(0, Host.Load("", out handle, filePath: xml));
			Assert.True(handle > second);
			// After this load by file path, LoadNameSpaceClass takes no handle and creates the
			// class in the newest record, as Host.Create relies on.
			File.WriteAllText(xml, "<Entity><FilePath>" + typeof(Account).Assembly.Location + "</FilePath></Entity>");
			Assert.Equal(0, Host.Load("", out handle, filePath: xml));
			object[] none = new object[0];
			Assert.Equal(0, Host.LoadNameSpaceClass(Host.Self + ".Account", 0, 0, ref none));

			// A token with no version makes Assembly.Load refuse the name: the file comes from the
			// stand-in's folder.
			Assert.Equal(0, Host.Load(Host.Self, out handle, "0123456789abcdef"));
			Assert.Equal(0, Host.LoadNameSpaceClass(Host.Self + ".Account", 0, 0, ref none));
		}

		[Fact]
		public void LoadEntityFailuresReturnMinus3WithAMessage()
		{
			uint handle;
			// An unknown name, a missing XML file (its name appears in the message) and malformed
			// XML each give -3.
			Assert.Equal(-3, Host.Load("NoSuchAssembly", out handle));
			Assert.NotEqual("No Error", Host.GetLastErrorMessage());
			Assert.Equal(-3, Host.Load("", out handle, filePath: Path.GetFullPath("missing.xml")));
			Assert.Contains("missing.xml", Host.GetLastErrorMessage());
			string broken = Path.GetFullPath("broken.xml");
			File.WriteAllText(broken, "<Entity><Assembly>System.Xml</Entity>");
			Assert.Equal(-3, Host.Load("", out handle, filePath: broken));
			Assert.NotEqual("No Error", Host.GetLastErrorMessage());
		}
	}

	public class CreateTests
	{
		[Fact]
		public void LoadNameSpaceClassCreatesWithOrWithoutArgumentsOrOnlyChecks()
		{
			object[] ret;
			// retItems has one slot per item plus the return value last, so with one item the
			// result is ret[1]: 0 + 5 = 5, and later 10 + 5 = 15.
			Assert.Equal(0, Host.Exec(Host.Create("Account"), "Deposit", out ret, 5));
			Assert.Equal(5, ret[1]);
			Assert.Equal(0, Host.Exec(Host.Create("Account", "ann", 10), "Deposit", out ret, 5));
			Assert.Equal(15, ret[1]);

			uint handle;
			Host.Load(Host.Self, out handle);
			object[] none = new object[0];
			// With 1 as the second argument, a static method can still be called with no items, so
			// its result lands in ret[0].
			Assert.Equal(0, Host.LoadNameSpaceClass(Host.Self + ".Account", 1, 0, ref none));
			Assert.Equal(0, Host.Exec(handle, "Bank", out ret));
			Assert.Equal("NetCache bank", ret[0]);
		}

		[Fact]
		public void LoadNameSpaceClassReportsAnUnknownClassAndAFailingConstructor()
		{
			uint handle;
			Host.Load(Host.Self, out handle);
			object[] none = new object[0];
			// The unknown class gives -4; the constructor that throws gives -5 with the
			// exception's message.
			Assert.Equal(-4, Host.LoadNameSpaceClass(Host.Self + ".Nope", 0, 0, ref none));
			Assert.Equal("NameSpace.Class Not found in Assembly \n" + Host.Self + ".Nope", Host.GetLastErrorMessage());
			object[] negative = { -1 };
			Assert.Equal(-5, Host.LoadNameSpaceClass(Host.Self + ".Account", 0, 0, ref negative));
			Assert.Equal("negative balance", Host.GetLastErrorMessage());
		}
	}

	public class CallTests
	{
		[Fact]
		public void ExecFunctionCallsTheFittingOverloadAndHandsBackValues()
		{
			uint account = Host.Create("Account", "ann", 100);
			object[] ret;
			// Names match regardless of case; ret[0] stays null because a by-value item is not
			// handed back, and Deposit(int) gives 100 + 5 = 105.
			Assert.Equal(0, Host.Exec(account, "DEPOSIT", out ret, 5));
			Assert.Equal(new object[] { null, 105 }, ret);
			Assert.Equal(0, Host.Exec(account, "Deposit", out ret, "x"));
			Assert.Equal("note x", ret[1]);
			// The int 1 becomes the Kind value Checking.
			Assert.Equal(0, Host.Exec(account, "Describe", out ret, 1));
			Assert.Equal("Checking", ret[1]);
			// Pass type 0x4000 passes by reference, so the doubled 42 comes back in the item's
			// slot.
			Assert.Equal(0, Host.Exec(account, "Double", new[] { 0x4000 }, out ret, 21));
			Assert.Equal(42, ret[0]);
			// "add-interest" reaches Add_Interest: 105 + 105 / 10 = 115.
			Assert.Equal(0, Host.Exec(account, "add-interest", out ret));
			Assert.Equal(115, ret[0]);
			Assert.Equal("No Error", Host.GetLastErrorMessage());
		}

		[Fact]
		public void ExecFunctionErrorPaths()
		{
			uint account = Host.Create("Account");
			object[] ret;
			// With no fitting overload the message lists the class, method and each argument's
			// type, with null shown as Empty.
			Assert.Equal(-2, Host.Exec(account, "Deposit", out ret, 1, 2));
			Assert.Equal("Method Not Found\nClass: NetCache.Tests.Account\nMethod: Deposit\nP1: Int32\nP2: Int32\n", Host.GetLastErrorMessage());
			Assert.Equal(-2, Host.Exec(account, "Deposit", out ret, 1, null));
			Assert.EndsWith("P1: Int32\nP2: Empty\n", Host.GetLastErrorMessage());
			Assert.Equal(-2, Host.Exec(account, "Double", new[] { 0x4000 }, out ret, true));
			Assert.Equal(-10, Host.Exec(account, "Fail", out ret));
			Assert.Equal("overdrawn", Host.GetLastErrorMessage());
			// An unknown handle gives -11, while a method that throws gives -10.
			Assert.Equal(-11, Host.Exec(uint.MaxValue, "Fail", out ret));
		}

		[Fact]
		public void PublicFieldsAreReadWithANullItemAndWrittenWithAValue()
		{
			uint account = Host.Create("Account", "ann", 1);
			object[] ret;
			// A field is read by "garrerenfld_get_" plus its name with one null item; written with
			// a value, and field names match regardless of case.
			Assert.Equal(0, Host.Exec(account, "garrerenfld_get_Owner", out ret, new object[] { null }));
			Assert.Equal("ann", ret[1]);
			Assert.Equal(0, Host.Exec(account, "garrerenfld_set_owner", out ret, "bob"));
			Assert.Equal(0, Host.Exec(account, "garrerenfld_get_@Owner", out ret, new object[] { null }));
			Assert.Equal("bob", ret[1]);
		}

		[Fact]
		public void ReturnedObjectsComeBackAsHandlesAndCanBePassedBack()
		{
			uint account = Host.Create("Account", "ann", 50);
			object[] ret;
			// A returned object gives result 1 and comes back as a uint handle in its slot.
			Assert.Equal(1, Host.Exec(account, "Open", out ret, "carl"));
			uint child = (uint)ret[1];
			Assert.Equal(0, Host.Exec(child, "Deposit", out ret, 7));
			Assert.Equal(7, ret[1]);
			// Pass type 'E' swaps the int for the object under that handle: 50 - 20 = 30 stays,
			// and the child gets 7 + 20 = 27, then Merge gives 30 + 27 = 57.
			Assert.Equal(0, Host.Exec(account, "Transfer", new[] { (int)'E', 0 }, out ret, (int)child, 20));
			Assert.Equal(27, ret[2]);
			Assert.Equal(0, Host.Exec(account, "Merge", new[] { (int)'E' }, out ret, (int)child));
			Assert.Equal(57, ret[1]);
			// A handle with no object behind it finds no fitting method, giving -2.
			Assert.Equal(-2, Host.Exec(child, "Transfer", new[] { (int)'E', 0 }, out ret, 999, 1));
			Assert.Equal(0, Host.Exec(child, "garrerenfld_get_Owner", out ret, new object[] { null }));
			Assert.Equal("carl", ret[1]);
		}
	}

	public class DisposeTests
	{
		[Fact]
		public void AcuToNetDisposeClearsTheObjectAndWhatItReturned()
		{
			uint account = Host.Create("Account");
			object[] ret;
			Host.Exec(account, "Open", out ret, "carl");
			uint child = (uint)ret[1];
			// Disposing an object also clears what it returned, so both handles then give -10;
			// disposing an unknown handle still returns 0.
			Assert.Equal(0, Host.AcuToNetDispose(account));
			Assert.Equal(-10, Host.Exec(account, "Deposit", out ret, 1));
			Assert.Equal(-10, Host.Exec(child, "garrerenfld_get_Owner", out ret, new object[] { null }));
			Assert.Equal(0, Host.AcuToNetDispose(uint.MaxValue));
		}

		[Fact]
		public void ShutdownClearsEveryObjectAndReturns0()
		{
			uint account = Host.Create("Account");
			object[] ret;
			Host.Exec(account, "Open", out ret, "carl");
			// Shutdown returns 0 and leaves earlier handles giving -10.
			Assert.Equal(0, Host.CallByName("Shutdown", ""));
			Assert.Equal(-10, Host.Exec(account, "Deposit", out ret, 1));
		}
	}
}
