/*
 * Bridges a native host to .NET: at startup it gives the host function pointers for loading an
 * assembly, creating a class instance, calling a method or field on it, disposing it and reading
 * the last error. Each loaded assembly and each object is kept as a record in CLRObjectData and is
 * known to the host only by a numeric handle from an ever-increasing counter. The expected order
 * is LoadEntity, which creates a record and makes it current through CLRObjRecIndex, then
 * LoadNameSpaceClass on that current record, then ExecFunction and AcuToNetDispose by handle.
 * Objects returned from calls get records and handles of their own, listed under the record that
 * produced them, so disposing that record releases them too. Failures come back as error codes,
 * with the text left in lastErrorMsg.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Configuration.Assemblies;
using System.Reflection;
using System.Security.Policy;
using System.Text;


namespace NetCache
{
		public static class CLRControlModule
	{

		#region global variables
			static ArrayList CLRObjects = new ArrayList();
			/// <summary>
			/// Text returned to the host by GetLastErrorMessage; entry points reset it to "No
			/// Error", and StartUp compares against that exact string.
			/// </summary>
			static string lastErrorMsg;
			/// <summary>
			/// Folder of the host module, set by GetModulePath from the static constructor;
			/// LoadEntity falls back to loading &lt;folder&gt;\&lt;assembly&gt;.dll from it.
			/// </summary>
			static String moduleFilePath = "";
			static string errClassNotFound = "NameSpace.Class Not found in Assembly \n";
			/// <summary>
			/// Index in CLRObjectData of the current record. LoadEntity points it at the new
			/// record, and the handle lookups in ExecFunction, AcuToNetDispose and
			/// releaseStoredObjects move it. LoadNameSpaceClass and AddMarshalParams act on
			/// whatever record it points at.
			/// </summary>
			private static int CLRObjRecIndex;
			/// <summary>
			/// Handle counter, incremented before each use, so the first handle is 1 and handles
			/// are not reused, even after dispose.
			/// </summary>
			private static uint CLRObjId = 0;
			private const int S_OK = 0;
			#endregion

		#region External declarations

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		private static extern int GetModuleFileName(int hModule,StringBuilder strFullPath, int nSize);

		[DllImport("Kernel32.dll", CharSet = CharSet.Ansi)]
		static extern uint GetModuleHandle(IntPtr pModName);

		/// <summary>
		/// Host export that receives each managed entry point by name together with its function
		/// pointer.
		/// </summary>
		[DllImport("ATWDesktop.exe", CallingConvention = CallingConvention.StdCall)]
		public extern static void NativeDlgtHandler(string str, IntPtr call);

		#endregion
			#region GC Handles
			/// <summary>
			/// Each handle keeps an exported delegate reachable so that the function pointer given
			/// to the host stays valid; Shutdown frees the five that SetHandlerToATW allocates.
			/// </summary>
			static System.Runtime.InteropServices.GCHandle gchLoadEntity;
			static System.Runtime.InteropServices.GCHandle gchLoadNameSpaceClass;
			static System.Runtime.InteropServices.GCHandle gchExecFunction;
			static System.Runtime.InteropServices.GCHandle gchGetContainer;
			static System.Runtime.InteropServices.GCHandle gchLoadContainer;
			static System.Runtime.InteropServices.GCHandle gchSetCtlTab;
			static System.Runtime.InteropServices.GCHandle gchAcuToNetDispose;
			static System.Runtime.InteropServices.GCHandle gchGetLastErrorMessage;
			#endregion
			/// <summary>
			/// All records, in creation order. Records are appended and never removed; dispose only
			/// clears their ObjectInstance, so a handle can still be looked up but may lead to a
			/// null object.
			/// </summary>
			static ArrayList CLRObjectData = new ArrayList();

#region Structures
		/// <summary>
		/// One loaded assembly or one object. Records from LoadEntity carry AssemblyHandle, plus
		/// ModuleHandle when a module was named. Records made by AddMarshalParams for returned
		/// objects carry only AcuHandle and ObjectInstance, which sends ExecFunction down its plain
		/// reflection path.
		/// </summary>
		private class CLRObjectRecord 
		{
			public string ProgID_Class;
			public uint AcuHandle;
			public Assembly AssemblyHandle;
			public Module ModuleHandle;
			public object ObjectInstance;
			/// <summary>
			/// Handles, boxed as int, of objects returned by this record's calls; the list is
			/// created on the first such object and walked by releaseStoredObjects.
			/// </summary>
			public ArrayList storedObjects;
		}
#endregion

		#region constructor
		/// <summary>
		/// Runs before any member is used, so moduleFilePath is set before the first LoadEntity.
		/// </summary>
		static CLRControlModule()
		{
			GetModulePath();
        }
		#endregion
		/// <summary>
		/// Writes through the Logger singleton and drops the message when no instance is returned.
		/// </summary>
		static public void LogMessage(string message)
		{
			Logger logger = Logger.GetInstance();
			if( logger == null) return;
			logger.LogMessage(message);
		}
		/// <summary>
		/// Returns S_OK (0) when all exports reached the host, and -1 when SetHandlerToATW recorded
		/// a failure.
		/// </summary>
		public static int StartUp(string Message)
		{
			lastErrorMsg ="No Error";
			
			// A message containing ";log" turns logging on; removing ";log-" leaves the process
			// id, so ";log-4120" gives Pid "4120".
			if( Message.Contains(";log"))
			{
				string pid = Message.Replace(";log-","");
				Logger.logging = true;
				Logger.Pid = pid;
				Logger.ResetInstance();
			}	
			try
			{
				LogMessage("Begin Startup...");
				SetHandlerToATW();
			}
			catch 
			{
				// SetHandlerToATW catches its own exceptions, so one that reaches here comes from
				// logging; logging is then switched off and startup continues.
				Logger.logging = false;
			}
			// SetHandlerToATW reports a failed export in lastErrorMsg.
			if (lastErrorMsg != "No Error")
			{
				return -1;
			}
			LogMessage("Startup successfull.");
			return S_OK;
		}

		#region exports from .NET to the native host

		/// <summary>
		/// Signature the host calls for LoadEntity: the strings arrive as BSTRs, and the new
		/// record's handle goes back through AcuHandle.
		/// </summary>
		public delegate int LoadEntityDelegate(
			[In, MarshalAs(UnmanagedType.BStr)]string  assemblyName,
			[In, MarshalAs(UnmanagedType.BStr)]string  strongName,
			[In, MarshalAs(UnmanagedType.BStr)]string  filePath,
			[In, MarshalAs(UnmanagedType.BStr)]string  assemblyVersion,
			[In, MarshalAs(UnmanagedType.BStr)]string  culture,
			[In, MarshalAs(UnmanagedType.BStr)]string  evidence,
			[In, MarshalAs(UnmanagedType.BStr)]string  moduleName,
			ref uint AcuHandle);

		public delegate int LoadNameSpaceClassDelegate(
			[In, MarshalAs(UnmanagedType.BStr)] string NameSpace_Class,
			[In, MarshalAs(UnmanagedType.I4)] int NoLoad,  // 0=> create instance; 1=> don't create yet
			[In, MarshalAs(UnmanagedType.I4)] int CtlInfoHandle,
			[In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] pParameters);

		public delegate int AcuToNetDisposeDelegate(uint AcuHandle);

		public delegate string GetLastErrorMessageDelegate();
							
		/// <summary>
		/// Each export follows the same three steps: wrap the method in a delegate, pin it with a
		/// GCHandle so the collector keeps it while native code holds the pointer, then pass its
		/// function pointer to the host under its name.
		/// </summary>
		public static void SetHandlerToATW()
		{
			LoadEntityDelegate LoadEntityDlgt;
			LoadNameSpaceClassDelegate LoadNameSpaceClassDlgt;

			IntPtr pLoadAssem        = IntPtr.Zero;
			IntPtr pLoadNameSpaceClass = IntPtr.Zero;
			
			lastErrorMsg="No Error";
			
			try
			{
				
				LoadEntityDlgt = new LoadEntityDelegate(LoadEntity);
				gchLoadEntity = System.Runtime.InteropServices.GCHandle.Alloc(LoadEntityDlgt);
				pLoadAssem  = Marshal.GetFunctionPointerForDelegate(LoadEntityDlgt);

				NativeDlgtHandler("LoadEntity", pLoadAssem);
				LogMessage("LoadEntity - export successful");

				LoadNameSpaceClassDlgt = new LoadNameSpaceClassDelegate(LoadNameSpaceClass);
				gchLoadNameSpaceClass = System.Runtime.InteropServices.GCHandle.Alloc(LoadNameSpaceClassDlgt);
				pLoadNameSpaceClass = Marshal.GetFunctionPointerForDelegate(LoadNameSpaceClassDlgt);
                          	                          	
				NativeDlgtHandler("LoadNameSpaceClass", pLoadNameSpaceClass);
				LogMessage("LoadNameSpaceClass - export successful");

                AcuToNetDisposeDelegate AcuToNetDisposeDlgt = new AcuToNetDisposeDelegate(AcuToNetDispose);
                gchAcuToNetDispose = System.Runtime.InteropServices.GCHandle.Alloc(AcuToNetDisposeDlgt);
                IntPtr pAcuToNetDispose = Marshal.GetFunctionPointerForDelegate(AcuToNetDisposeDlgt);

                NativeDlgtHandler("AcuToNetDispose", pAcuToNetDispose);
                LogMessage("AcuToNetDispose - export successful");

                GetLastErrorMessageDelegate GetLastErrorMessageDlgt = new GetLastErrorMessageDelegate(GetLastErrorMessage);
                gchGetLastErrorMessage = System.Runtime.InteropServices.GCHandle.Alloc(GetLastErrorMessageDlgt);
                IntPtr pGetLastErrorMessage = Marshal.GetFunctionPointerForDelegate(GetLastErrorMessageDlgt);

                NativeDlgtHandler("GetLastErrorMessage", pGetLastErrorMessage);
                LogMessage("GetLastErrorMessage - export successful");

                ExecFunctionDelegate ExecFunctionDlgt = new ExecFunctionDelegate(ExecFunction);
                gchExecFunction = System.Runtime.InteropServices.GCHandle.Alloc(ExecFunctionDlgt);
                IntPtr pExecFunction = Marshal.GetFunctionPointerForDelegate(ExecFunctionDlgt);

                NativeDlgtHandler("ExecFunction", pExecFunction);
                LogMessage("ExecFunction - export successful");
            }
			catch(Exception  e)
			{
				// An exception stops the sequence, so exports after the failing one are not
				// registered; the exception text is appended to the message.
				lastErrorMsg= "Failed to export one or more delegates" + e.Message;
				LogMessage(lastErrorMsg);
			}
			
        }
        
		
		/// <summary>
		/// Clears every object instance and its stored objects, then frees the delegate handles;
		/// after that, the pointers the host holds must not be called again.
		/// </summary>
		static int Shutdown(string Message)
        {
			LogMessage("CLR shutdown");
 
			for (int i = 0; i < CLRObjectData.Count; i++)
			{
				((CLRObjectRecord)CLRObjectData[i]).ObjectInstance = null;
				releaseStoredObjects(((CLRObjectRecord)CLRObjectData[i]).storedObjects);
			}
			gchLoadEntity.Free();
			gchLoadNameSpaceClass.Free();
			gchAcuToNetDispose.Free();
			gchGetLastErrorMessage.Free();
			gchExecFunction.Free();

			return S_OK;
		}

		/// <summary>
		/// Releases the object under a handle and, through releaseStoredObjects, every object its
		/// calls returned. The record stays in CLRObjectData, so a later ExecFunction on the handle
		/// still finds it, but with no instance.
		/// </summary>
		public static int AcuToNetDispose(uint AcuHandle)
        {
			LogMessage("CLR Dispose");	

			int i = 0;
			for (i = 0; i < CLRObjectData.Count; i++)
			{
				if (((CLRObjectRecord)CLRObjectData[i]).AcuHandle == AcuHandle)
				{
					CLRObjRecIndex = i;
					break;
				}
			}
			// The loop leaves i equal to Count only when no record matched.
			if (i == CLRObjectData.Count)
			{
				// Object not found, don't complain, may be an output only object
				return S_OK;
			}
			((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ObjectInstance = null;
			releaseStoredObjects(((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).storedObjects);
			lastErrorMsg ="No Error";
			return S_OK;
        }
		
		/// <summary>
		/// Writes each record field on its own log line; callers invoke it only when Logger.logging
		/// is set.
		/// </summary>
		static void DumpCLRObjectRecord(string message, CLRObjectRecord objRec)
		{
			LogMessage(message);
            LogMessage("    ProgID_Class: " + objRec.ProgID_Class);
            LogMessage("    AcuHandle: " + objRec.AcuHandle.ToString());
            if (objRec.AssemblyHandle == null)
            {
                LogMessage("    AssemblyHandle: null");
            } else
            {
                LogMessage("    AssemblyHandle: " + objRec.AssemblyHandle.ToString());
            }
            if (objRec.ModuleHandle == null)
            {
                LogMessage("    ModuleHandle: null");
            } else
            {
                LogMessage("    ModuleHandle: " + objRec.ModuleHandle.ToString());
            }
            if (objRec.ObjectInstance == null)
            {
                LogMessage("    ObjectInstance: null");
            } else
            {
                LogMessage("    ObjectInstance: " + objRec.ObjectInstance.ToString());
            }
            if (objRec.storedObjects == null || objRec.storedObjects.Count == 0)
            {
                LogMessage("    storedObjects: none");
            } else
            {
                LogMessage("    storedObjects: " + objRec.storedObjects.ToString());
            }
        }

		/// <summary>
		/// Resolves an assembly in this order: a direct path obtained from filePath through
		/// AssemblyXML, then a display name built from name, token, version and culture and passed
		/// to Assembly.Load, and finally &lt;moduleFilePath&gt;\&lt;name&gt;.dll. On success a new
		/// record is appended and made current, and its handle is written to AcuHandle. Every
		/// failure code it returns is ASSEMBLY_NOT_FOUND, with the reason in lastErrorMsg.
		/// </summary>
		public static int LoadEntity(
			string  assemblyName,
			string  strongName,
			string  filePath,
			string  assemblyVersion,
			string  culture,
			string  evidence,
			string  moduleName,
			ref uint AcuHandle)
		{
			
			AssemblyName assemblyData = new AssemblyName();
			StringBuilder assemName = new StringBuilder(256);
			String comma = ", ";
			int index=0;

			loadTypes loadType = new loadTypes();

			Module moduleHandle = null;
			// Eight-byte public key token filled from strongName, two hex characters per byte.
			Byte[] strongNameBytes = new Byte[8];
			Byte   b1,b2,bfinal;
			string assem_name;

			
			Assembly assemblyHandle = null;
			
			LogMessage("LoadEntity");

			if ( filePath.Length > 0 )
			{
				// Parse/validate assemblyXML
				AssemblyXML assemXML = new AssemblyXML(filePath);
				// When AssemblyXML yields a path, the assembly is loaded from it and recorded at
				// once, skipping name-based loading.
				if (assemXML.filePath.Length > 0)
				{
					try
					{
						assemblyHandle = Assembly.LoadFrom(assemXML.filePath);
					}
					catch (Exception e)
					{
						LogMessage("  LoadEntity exception :" + e.Message);
						lastErrorMsg = e.Message;
						return (int)errorReturns.ASSEMBLY_NOT_FOUND;
					}
					
					if (assemblyHandle == null)
					{
						lastErrorMsg = assemXML.Assembly + " Assembly not found";
						LogMessage("  LoadEntity exception :" + lastErrorMsg);
						return (int)errorReturns.ASSEMBLY_NOT_FOUND;
					}	

					CLRObjectRecord objRec = new CLRObjectRecord();
					CLRObjId++;
					objRec.AcuHandle = CLRObjId;
					AcuHandle = objRec.AcuHandle;
					objRec.AssemblyHandle = assemblyHandle;
					CLRObjectData.Add(objRec);
					CLRObjRecIndex = CLRObjectData.Count - 1;
					if (Logger.logging)
					{
						DumpCLRObjectRecord("new CLRObjectRecord from filePath <" + filePath + ">", objRec);
						LogMessage("  CLRObjRecIndex: " + CLRObjRecIndex.ToString());
					}
					lastErrorMsg = "No Error";
					return S_OK;
				}
				else
				{
					if (assemXML.lastErrorMsg != null && assemXML.lastErrorMsg.Length > 0)
					{
						lastErrorMsg = assemXML.lastErrorMsg;
						return (int)errorReturns.ASSEMBLY_NOT_FOUND;
					}
					// values from assemXML supercede passed-in values
					if (assemXML.Assembly.Length > 0)
					{
						assemblyName = assemXML.Assembly;
					}
					if (assemXML.StrongName.Length > 0)
					{
						strongName = assemXML.StrongName;
					}
					if (assemXML.Version.Length > 0)
					{
						assemblyVersion = assemXML.Version;
					}
					if (assemXML.Culture.Length > 0)
					{
						culture = assemXML.Culture;
					}

					// Clearing filePath leaves only the name-based load below.
					filePath = "";
				}
			}
			
			if ( assemblyName.Length > 0 )
			{
				loadType = loadTypes.ASSEMBLY;		
				// Dashes become underscores, so "my-lib" is looked up as "my_lib".
				assemblyName=assemblyName.Replace('-','_');
				assemblyData.Name = assemblyName;
				LogMessage("  Assembly Name: " + assemblyName);
			}
	
			int pattern = 0;
			int j = 0;
			if ( strongName.Length > 0 ) 
			{
				LogMessage("  Strong Name: " + strongName);
				// More than sixteen characters cannot fit in eight bytes, so the name is rejected.
				if (strongName.Length > strongNameBytes.Length * 2)
				{
					lastErrorMsg = "Invalid strong name " + strongName;
					LogMessage(lastErrorMsg);
					return (int)errorReturns.ASSEMBLY_NOT_FOUND;
				}
				loadType |= loadTypes.STRONG;
				b1 = 0;
				// Even positions set the high nibble in b1, and odd positions add the low nibble
				// and store the byte; for "b7", 'b' gives 0xb0, then '7' (0x37) masked to 7 gives
				// 0xb7.
				for (int a=0;a<strongName.Length;a++)
				{
					pattern=a % 2;
					switch (strongName[a])
					{
						case 'a': 
							if (pattern == 0) {
								b1 = 0xa0; // 0xa = 10 = 1010
							} else {
								b2 = 0x0a;
								bfinal = (byte)(b1|b2);
								strongNameBytes[j++] = bfinal;
							}
							continue;
						case 'b':
							if (pattern == 0) {
								b1 = 0xb0;
							} else {
								b2 = 0x0b;
								bfinal = (byte)(b1|b2);
								strongNameBytes[j++] = bfinal;
							}
							continue;
						case 'c':
							if (pattern == 0) {
								b1 = 0xc0;
							} else {
								b2 = 0x0c;
								bfinal = (byte)(b1|b2);
								strongNameBytes[j++] = bfinal;
							}
							continue;
						case 'd':
							if (pattern == 0) {
								b1 = 0xd0;
							} else {
								b2 = 0x0d;
								bfinal = (byte)(b1|b2);
								strongNameBytes[j++] = bfinal;
							}
							continue;
						case 'e':
							if (pattern == 0) {
								b1 = 0xe0;
							} else {
								b2 = 0x0e;
								bfinal = (byte)(b1|b2);
								strongNameBytes[j++] = bfinal;
							}
							continue;
						case 'f':
							if (pattern == 0) {
								b1 = 0xf0;
							} else {
								b2 = 0x0f;
								bfinal = (byte)(b1|b2);
								strongNameBytes[j++] = bfinal;
							}
							continue;
						// Any other character contributes the low four bits of its character code,
						// which maps '0' to '9' onto 0 to 9.
						default:
							if (pattern == 0) {
								b1 = (byte)strongName[a];
								b1 &= 0x0f;
								b1 <<= 4;
							} else {
								b2 = (byte)strongName[a];
								b2 &= 0x0f;
								bfinal = (byte)(b1|b2);
								strongNameBytes[j++] = bfinal;
							}
							break;
					}
				}

				assemblyData.HashAlgorithm = System.Configuration.Assemblies.AssemblyHashAlgorithm.SHA1;
				assemblyData.SetPublicKeyToken(strongNameBytes);
			}
			if ( assemblyVersion.Length > 0) 
			{
				LogMessage("  Assembly Version: " + assemblyVersion);
				loadType |= loadTypes.VERSION;
				assemblyData.Version = new Version(assemblyVersion);
			}
		
			if ( (loadType & loadTypes.STRONG) != 0 || (loadType & loadTypes.VERSION) != 0 || (loadType & loadTypes.CULTURE) != 0) 
			{
				assemName.Append(assemblyName);
				assemName.Append(comma);
				assemName.Append("Version=");
				assemName.Append(assemblyVersion);
				assemName.Append(comma);
				assemName.Append("publicKeyToken=");
				assemName.Append(strongName);
				assemName.Append(comma);
				assemName.Append("culture=");
				assemName.Append(culture);

				assem_name = assemName.ToString();
				// The name is kept in lastErrorMsg so that a later "Assembly not found" message
				// includes it.
				lastErrorMsg = assemName.ToString();
			}
			else
			{
				assem_name = assemblyName;
				lastErrorMsg = assemblyName;
			}
			try
			{
				// A failed Load is only logged; a null handle then sends control to the file
				// fallback.
				assemblyHandle = Assembly.Load(assem_name);
			}
			catch ( Exception loadException )
			{
				LogMessage(loadException.Message);
			}
			if ( assemblyHandle is null )
			{
				string fileName = moduleFilePath + @"\" + assemblyName + ".dll";
				try
				{
					assemblyHandle = Assembly.LoadFrom(fileName);
				}
				catch ( Exception loadFileException )
				{
					// The inner exception's message is preferred when it has text, then the outer
					// message, then a generic one; the same order is used in every catch below.
					Exception exc = loadFileException.InnerException;
					if (exc != null && exc.Message.Length > 0)
					{
						lastErrorMsg = exc.Message;
					}
					else if (loadFileException.Message.Length > 0)
					{
						lastErrorMsg = loadFileException.Message;
					}
					else
					{
						lastErrorMsg = "Assembly not found " + fileName;
					}
					LogMessage(lastErrorMsg);
					return (int)errorReturns.ASSEMBLY_NOT_FOUND;
				}		
				if (assemblyHandle == null)
				{
					lastErrorMsg = lastErrorMsg + " Assembly not found";
					LogMessage(lastErrorMsg);
					return (int)errorReturns.ASSEMBLY_NOT_FOUND;
				}	
			}		

			assemblyData = assemblyHandle.GetName();                                     
			index = assemblyData.CodeBase.LastIndexOf('/');
			string assembAndDLL;

			if ( index != -1)
			{								  		
				assembAndDLL = assemblyData.CodeBase.Substring(++index);
			}
			else
			{	
				assembAndDLL = assemblyData.CodeBase;
			}

			// A module name equal to that file name, ignoring case, means the main module, so
			// ModuleHandle stays null and types are later looked up on the whole assembly.
			if ( moduleName != null && moduleName.Length >0 && (string.Compare(moduleName, assembAndDLL, true) != 0) )
			{
				try
				{
					moduleHandle = assemblyHandle.GetModule(moduleName);
				}
				catch ( Exception lm_exception )
				{
					Exception exc = lm_exception.InnerException;
					if (exc != null && exc.Message.Length > 0)
					{
						lastErrorMsg = exc.Message;
					}
					else if (lm_exception.Message.Length > 0)
					{
						lastErrorMsg = lm_exception.Message;
					}
					else
					{
						lastErrorMsg = "LoadModule Failed " + moduleName;
					}
					LogMessage(lastErrorMsg);
					return (int)errorReturns.ASSEMBLY_NOT_FOUND;
				}
			}

			// The new record becomes current so that the following LoadNameSpaceClass acts on it.
			CLRObjectRecord objRecord = new CLRObjectRecord();
			CLRObjId++;
			objRecord.AcuHandle = CLRObjId;
			AcuHandle = objRecord.AcuHandle;

			objRecord.AssemblyHandle = assemblyHandle;
			objRecord.ModuleHandle = moduleHandle;

			CLRObjectData.Add(objRecord);
			CLRObjRecIndex = CLRObjectData.Count - 1;
			if (Logger.logging)
			{
				DumpCLRObjectRecord("new CLRObjectRecord", objRecord);
				LogMessage("  CLRObjRecIndex: " + CLRObjRecIndex.ToString());
			}
			lastErrorMsg = "No Error";

			return S_OK;
		}

		/// <summary>
		/// Works on the current record, not on a handle, so it must follow the LoadEntity or other
		/// lookup that set CLRObjRecIndex. It finds the type ignoring case, optionally creates an
		/// instance, and stores the class name and instance on the record.
		/// </summary>
		public static int LoadNameSpaceClass(
			[In, MarshalAs(UnmanagedType.BStr)] string NameSpace_Class,
			[In, MarshalAs(UnmanagedType.I4)] int NoLoad,
			[In, MarshalAs(UnmanagedType.I4)] int CtlInfoHandle,
			[In, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] pParameters)
		{
			
			Type NameSpace_ClassType;
			Object ClassObject = null;

			LogMessage("LoadNameSpaceClass");
			lastErrorMsg = "No Error";

			NameSpace_Class = NameSpace_Class.Replace('-','_');
			LogMessage("  Class: " + NameSpace_Class);

			// A named module restricts the type search to that module; otherwise the whole
			// assembly is searched. GetType is asked not to throw, so a missing type gives null.
			if (((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ModuleHandle == null)
			{
				NameSpace_ClassType = ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).AssemblyHandle.GetType(NameSpace_Class, false, true);
			}
			else
			{
				NameSpace_ClassType = ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ModuleHandle.GetType(NameSpace_Class, false, true);
			}
			 
			
            
            try
            {
				// When NoLoad is non-zero or no type was found, no instance is made; the type
				// check after the try still reports a missing class.
				if( NoLoad == 0 && NameSpace_ClassType!= null)	
				{
                    // NonPublic is included, so non-public constructors are eligible too.
                    BindingFlags searchFlags = BindingFlags.IgnoreCase | BindingFlags.Instance |
                                               BindingFlags.Public | BindingFlags.NonPublic;
                    // An empty array or a null first element selects the default constructor;
                    // otherwise all elements are passed as constructor arguments, matched by their
                    // runtime types.
                    if (pParameters.Length == 0 || pParameters[0] == null)
                    {
                        ClassObject = System.Activator.CreateInstance(NameSpace_ClassType, searchFlags, null, null, null);
                    }
                    else
                    {
                        ClassObject = System.Activator.CreateInstance(NameSpace_ClassType, searchFlags, null, pParameters, null);
                    }
					if (ClassObject == null)
					{
						lastErrorMsg = errClassNotFound + NameSpace_Class;
						LogMessage(lastErrorMsg);
						return (int)errorReturns.NAMESPACE_CLASS_NOT_FOUND;
					}
				}

			}
			
			catch(Exception CreateCLRFailedException)
			{
				Exception exc = CreateCLRFailedException.InnerException;
				if (exc != null && exc.Message.Length > 0)
				{
					lastErrorMsg = exc.Message;
				}
				else if (CreateCLRFailedException.Message.Length > 0)
				{
					lastErrorMsg = CreateCLRFailedException.Message;
				}
				else
				{
					lastErrorMsg = "CreateInstance Failed " + NameSpace_Class;
				}
				LogMessage(lastErrorMsg);
				return (int)errorReturns.NAMESPACE_CLASS_FAILED;
			}
			
			// The type check sits after the try, so it applies to both NoLoad values.
			if( NameSpace_ClassType==null)
			{  
				lastErrorMsg = errClassNotFound + NameSpace_Class ;
				LogMessage(lastErrorMsg);
				return (int)errorReturns.NAMESPACE_CLASS_NOT_FOUND;
			}
			
			( (CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ProgID_Class = NameSpace_Class;
			( (CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ObjectInstance = ClassObject;
			
			// When NoLoad is non-zero, the record now holds the class name but a null instance.
			return S_OK;
		}	
		
		private static  string GetLastErrorMessage()
		{
			return lastErrorMsg;
		}
		/// <summary>
		/// Finds the host module by trying "acme", then "wrun32.exe", then "wrun32.dll", and keeps
		/// the folder part of its file path, e.g. "C:\app\wrun32.exe" gives "C:\app".
		/// </summary>
		static void GetModulePath()
		{
			string moduleName="acme";
			LogMessage("GetModulePath");
			int index = 0;
			string strFullPath;
			
			IntPtr pModName = Marshal.StringToHGlobalAnsi(moduleName);
			uint curModule = GetModuleHandle(pModName);
			
			if (curModule == 0)
			{
				// The previous ANSI buffer is freed before each new name is allocated; the last
				// buffer is freed at the end.
				Marshal.FreeHGlobal(pModName);
				pModName = Marshal.StringToHGlobalAnsi("wrun32.exe");
				curModule = GetModuleHandle(pModName);
			}
			if (curModule == 0)
			{
				Marshal.FreeHGlobal(pModName);
				pModName = Marshal.StringToHGlobalAnsi("wrun32.dll");
				curModule = GetModuleHandle(pModName);
			}
			StringBuilder strBld = new StringBuilder(256);
			GetModuleFileName((int)curModule, strBld, strBld.Capacity);
			strFullPath = strBld.ToString();
			
			index = strFullPath.LastIndexOf(@"\");
			
			if (index != -1)	
			{
				moduleFilePath = strFullPath.Substring(0,index);
			}
			else
			{
				// With no backslash, the whole string is kept.
				moduleFilePath = strFullPath;
			}
			
			Marshal.FreeHGlobal(pModName);
		}

		// The ExecFunction() method performs an inspection on the CLR class on runtime, trying to find a public
		// accessible method.
		// All input parameters are treated as objects.

		public delegate int ExecFunctionDelegate(
			uint AcuHandle,
			[In, MarshalAs(UnmanagedType.BStr)] string ObjectIdentifier,
			[In, Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] Items,
			[In, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4, SizeParamIndex = 4)] int[] passType,
			int passTypeSize,
			[In, Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref object[] retItems);
		
		/// <summary>
		/// Runs one call on the record whose handle is AcuHandle. Handle arguments are first
		/// swapped for their objects; then either a public field is read or written, or a method is
		/// found and invoked. retItems gets one slot per item, null for by-value items, then the
		/// result in the last slot, so it needs at least Items.Length + 1 entries, and passType
		/// needs at least Items.Length.
		/// </summary>
		public static int ExecFunction(
			uint AcuHandle,
			string ObjectIdentifier,
			ref object[] Items,
			int[] passType,
			int passTypeSize,
			ref object[] retItems)
		{

			AssemBio assemBio = null;
			FieldInfo garreRenInstanceInfo;
			string FieldName = "";
			
			object[] rslt = new object[1];

			MethodInfo mi = null;
			
			string methodName = null;
			// Type codes that mark an argument holding a handle: 'E' (69) by value and 'E' |
			// 0x4000 (16453) by reference.
			int passPar_ByVal = (int)'E';
			int passPar_ByReference = 'E' | 0x4000;

			
			int retItemIndex = 0;
			
			
			uint acuHandle = 0;
			LogMessage("ExecFunction: " + ObjectIdentifier);

			
			int i = 0;
			for (i =0; i < CLRObjectData.Count; i++)
			{
				if (((CLRObjectRecord)CLRObjectData[i]).AcuHandle == AcuHandle)
				{
					CLRObjRecIndex = i;
					break;
				}
			}

			if (i == CLRObjectData.Count)
			{
			LogMessage("Object not found");
				lastErrorMsg = "Internal error: Object not found";
				return (int)errorReturns.OBJECT_NOT_FOUND;
			}

            // Each handle argument is replaced by its record's object, or by null when no record
            // has that handle, so the called code receives objects rather than numbers.
            for (int j =0; j<Items.Length;j++)
            {
                if (passType[j] == passPar_ByVal || passType[j] == passPar_ByReference)
                {
                    acuHandle = Convert.ToUInt32(Items[j]);

                    Items[j] = null;
                    
                    for (int  k=0; k < CLRObjectData.Count; k++)
                    {
                        if (((CLRObjectRecord)CLRObjectData[k]).AcuHandle == acuHandle)
                        {
                            Items[j] = ((CLRObjectRecord)CLRObjectData[k]).ObjectInstance;
                            break;
                        }
                    }
                }
            }
			
			CLRObjectRecord objRec = (CLRObjectRecord)CLRObjectData[CLRObjRecIndex];
			if (Logger.logging)
			{
				DumpCLRObjectRecord("Found object", objRec);
			}

			ObjectIdentifier = ObjectIdentifier.Replace('-', '_');

			// Field access: the name follows the 16-character "garrerenfld_get_" or
			// "garrerenfld_set_" prefix, at index 16; an '@' there is skipped.
			if (ObjectIdentifier.IndexOf("garrerenfld_get_") == 0 || ObjectIdentifier.IndexOf("garrerenfld_set_") == 0)
			{
				// Accessing property
				LogMessage("Accessing property " + ObjectIdentifier + " in " + objRec.ProgID_Class + " (" + AcuHandle.ToString()+ ")") ; 
				try
				{
					if (ObjectIdentifier[16] == '@')
					{
						FieldName = ObjectIdentifier.Substring(17);
					}
					else
					{
						FieldName =ObjectIdentifier.Substring(16);
					}
					// Only public instance fields are searched, ignoring case; with no match,
					// nothing is read or written and the call goes on with a null result.
					garreRenInstanceInfo = ( (CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ObjectInstance.GetType().GetField(FieldName,
						BindingFlags.Public | BindingFlags.IgnoreCase | BindingFlags.Instance);

					if( garreRenInstanceInfo!= null )
					{
						// A non-null first item means write; otherwise the field value is read
						// into the result. An empty Items array throws here and is reported as
						// METHOD_FAILED.
						if (Items[0] != null)
						{
						    garreRenInstanceInfo.SetValue(((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ObjectInstance,Items[0]);
						}
						else
						{
							rslt[0] = garreRenInstanceInfo.GetValue(((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ObjectInstance);
						}
					}

				}
				catch(Exception  e)
				{
					Exception exc = e.InnerException;
					if(exc != null && exc.Message.Length >0)
					{
						lastErrorMsg= exc.Message;
					}
					else if (e.Message.Length > 0)
					{
						lastErrorMsg = e.Message;
					}
					else
					{
						lastErrorMsg= "Field Failed: " + FieldName;
					}
					LogMessage(lastErrorMsg);
					return (int)errorReturns.METHOD_FAILED;
				}
			}			
			else
			{
				LogMessage("Executing method " + ObjectIdentifier + " in " + objRec.ProgID_Class + " (" + AcuHandle.ToString()+ ")") ; 
				// Records from LoadEntity go through AssemBio, which receives Items by reference;
				// records made for returned objects have no assembly and use the reflection lookup
				// below.
				if (objRec.AssemblyHandle != null)
				{
					assemBio = new AssemBio(objRec.AssemblyHandle, objRec.ModuleHandle);
					assemBio.FindMethod(objRec.ProgID_Class, ObjectIdentifier, ref Items);
				}
				else
				{
					Type objType = null;
					if (Items.Length != 0)
					{	
						Type[] paramsArr;
						paramsArr = new Type[Items.Length];
						for (int j=0; j< Items.Length; j++)
						{
							// A null item, such as a handle with no object, has no type to look
							// the method up by, so no method is found.
							if (Items[j] == null)
							{
								lastErrorMsg = "Parameter " + (j + 1).ToString() + " is null or an unknown handle";
								LogMessage(lastErrorMsg);
								return (int)errorReturns.METHOD_NOT_FOUND;
							}
							// Values above 16000 mark by-reference parameters, such as 16453 for a
							// by-reference handle, so the lookup asks for a ByRef type.
							if (passType[j] > 16000)
							{
								paramsArr[j]         = Items[j].GetType().MakeByRefType();
							}
							else
							{
								paramsArr[j]         = Items[j].GetType();
							}
						}
			
						objType = ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ObjectInstance.GetType();

						// Only the exact casing is taken from the first public method whose name
						// matches ignoring case; GetMethod then selects the overload by the
						// parameter types.
						MethodInfo[] AssemblyMethods = objType.GetMethods(); 
						for (int j = 0; j < AssemblyMethods.Length; j++)
						{
							MethodInfo metaMethodInfo = AssemblyMethods[j];
							if (string.Compare(ObjectIdentifier, metaMethodInfo.Name, true) == 0)
							{
								methodName = metaMethodInfo.Name;
								break;
							}
						}

						ObjectIdentifier = methodName;

						if (ObjectIdentifier != null)
						{
							mi = objType.GetMethod(ObjectIdentifier, paramsArr);
						}
					}
					else
					{

						objType = ((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ObjectInstance.GetType();

						MethodInfo[] AssemblyMethods = objType.GetMethods(); 
						for (int j = 0; j < AssemblyMethods.Length; j++)
						{
							MethodInfo metaMethodInfo = AssemblyMethods[j];
							if (string.Compare(ObjectIdentifier, metaMethodInfo.Name, true) == 0)
							{
								methodName = metaMethodInfo.Name;
								break;
							}
						}
						ObjectIdentifier = methodName;
						if (ObjectIdentifier != null)
						{
							// With no items, only a parameterless overload can match.
							mi = objType.GetMethod(ObjectIdentifier, Type.EmptyTypes);
						}
						
					}
				}
			

				// Success needs either a MethodInfo from the reflection path or a match reported
				// by AssemBio.
				if (mi != null || (assemBio != null && assemBio.MethodFound))  
				{
					try
					{
						if (Items.Length != 0)
						{
							LogMessage("Executing method with parameters");
							if (objRec.AssemblyHandle != null)
							{
								rslt[0] = assemBio.MatchedMethod.Invoke(objRec.ObjectInstance, Items);
							}
							else
							{
								rslt[0] = mi.Invoke      (objRec.ObjectInstance, Items);
							}
						}
						else
						{
							LogMessage("Executing method without parameters");
							if (objRec.AssemblyHandle != null)
							{
								rslt[0] = assemBio.MatchedMethod.Invoke(objRec.ObjectInstance, null);
							}
							else
							{
								rslt[0] = mi.Invoke      (objRec.ObjectInstance, null);
							}
						}
						if (rslt[0] == null)
						{
							LogMessage("Method returned: null");
						}
						else
						{
							LogMessage("Method returned: " + rslt[0].ToString());
						}
					}
					
					catch(Exception  e)
					{
						Exception exc = e.InnerException;
						if (exc != null && exc.Message.Length > 0)
						{
							lastErrorMsg = exc.Message;
						}
						else if (e.Message.Length > 0)
						{
							lastErrorMsg = e.Message;
						}
						else
						{
							lastErrorMsg = "Method Failed: " + ObjectIdentifier;
						}
						LogMessage(lastErrorMsg);
						return (int)errorReturns.METHOD_FAILED;
					}
				}
				else
				{
					if (objRec.AssemblyHandle != null)
					{
						// AssemBio's description is shown with "get_" removed when the name
						// contains it, otherwise with "set_" removed when the name contains that.
						lastErrorMsg = assemBio.ErrorDescription;
						int getIndex = ObjectIdentifier.IndexOf("get_");
						int setIndex = ObjectIdentifier.IndexOf("set_");
						if (getIndex >=0)
						{
							lastErrorMsg = lastErrorMsg.Replace("get_","");
						}
						else if (setIndex >=0)
						{
							lastErrorMsg  = lastErrorMsg.Replace("set_","");		
						}
					}
					else
					{
						lastErrorMsg = "Could not find class method. Verify Method names are case sensitive and parameter information matches";
					}
					LogMessage(lastErrorMsg);
					return (int)errorReturns.METHOD_NOT_FOUND;
				}
			}

			
			int i1 = 0;
			// Every item gets a slot, which is null unless the item was passed by reference; a
			// passType below 16000 means by value.
			for (i1 =0;i1 < Items.Length;i1++)
			{
				bool byref = true;
				if (passType[i1] < 16000)
				{
					byref = false;
				}
				retItems[retItemIndex++] = AddMarshalParams(byref, Items[i1]);
			}
			// The result always takes the by-reference path, so a returned object becomes a handle
			// rather than null.
			retItems[retItemIndex++] = AddMarshalParams(true, rslt[0]);

			i1 = 1;
			foreach(object p in retItems)
			{
				if( p == null)
				{
					LogMessage("Return parameter " + i1.ToString() + " is not by reference so no changes");
				}
				else
				{
					LogMessage("Return parameter " + i1.ToString() + " is of type : " + p.GetType().ToString() + " of value : " + p.ToString());
				}
				i1++;
			}

			lastErrorMsg = "No Error";
			// RETURN_IS_OBJECT tells the host that the last slot holds a new handle rather than a
			// plain value.
			if (rslt[0] != null && Type.GetTypeCode(rslt[0].GetType()) == TypeCode.Object)
			{
				return (int)errorReturns.RETURN_IS_OBJECT;
			}
			else
			{
				return S_OK;
			}

		}

		/// <summary>
		/// Turns one value into something the host can take back. By-value items give null;
		/// primitives, strings, DateTime, DBNull and null pass through; other objects are
		/// registered as new records, and their handle is returned instead. New handles are listed
		/// in the current record's storedObjects so that disposing that record releases them.
		/// CLRObjRecIndex is not moved, so every object from one ExecFunction call is listed under
		/// the same record.
		/// </summary>
		private static object AddMarshalParams(bool byref, object inItem)
		{
            TypeCode parmTypeCode;

            if (inItem == null)
                parmTypeCode = TypeCode.Empty;
            else
                parmTypeCode = Type.GetTypeCode(inItem.GetType());

			if (byref == false)
			{
				return null;
			}

			object retItem = inItem;	// assume passing by reference, return changes

			switch (parmTypeCode)
			{
				case TypeCode.Empty:

				case TypeCode.DBNull:
				case TypeCode.Boolean:
				case TypeCode.Char:
				case TypeCode.SByte:
				case TypeCode.Byte:
				case TypeCode.Int16:
				case TypeCode.UInt16:
				case TypeCode.Int32:
				case TypeCode.UInt32:
				case TypeCode.Int64:
				case TypeCode.UInt64:
				case TypeCode.Single:
				case TypeCode.Double:
				case TypeCode.Decimal:
				case TypeCode.DateTime:
				case TypeCode.String:
					// Return changes to value type or string
					LogMessage("AddMarshalParams : parmTypecode : " + parmTypeCode.ToString());
					// retItem initialized to inItem
					break;
	
				case TypeCode.Object:
					// Do not return objects, create an ObjecUID
					LogMessage("AddMarshalParams : adding object");
					CLRObjectRecord objRecord = new CLRObjectRecord();
					CLRObjId++;
					if (((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).storedObjects == null)
					{
						((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).storedObjects = new ArrayList();
					}
					((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).storedObjects.Add((int)CLRObjId);
					objRecord.AcuHandle = CLRObjId;
					objRecord.ObjectInstance = inItem;
					CLRObjectData.Add(objRecord);
					retItem = objRecord.AcuHandle;
					LogMessage("AddMarshalParams : object added : " + retItem.ToString());
					
					break;
				default:
					retItem = null;
					break;
			}

			return retItem;
		}

		/// <summary>
		/// Calls MakeShare with no arguments on the given object through late binding and discards
		/// its result.
		/// </summary>
		private static int MarshalMakeShare(Type MrMarshal, object MrMarshalObj)
		{
			MrMarshal.InvokeMember("MakeShare", BindingFlags.InvokeMethod, null, MrMarshalObj, null);
			LogMessage("MarhalMakeShare");
			return S_OK;
		}
		 

		/// <summary>
		/// For each listed handle, clears that record's instance and recurses into the record's own
		/// list, so objects returned from returned objects are released too. Lookups leave
		/// CLRObjRecIndex on the record last visited, and the walk stops at the first handle with
		/// no record.
		/// </summary>
		private static void releaseStoredObjects(ArrayList objIdList)
		{
			LogMessage("releaseStoredObjects");

			if (objIdList == null) return;

			int i = 0;
			foreach (int objId in objIdList)
			{
				for (i = 0; i < CLRObjectData.Count; i++)
				{
					if (((CLRObjectRecord)CLRObjectData[i]).AcuHandle == (uint)objId)
					{
						CLRObjRecIndex = i;
						break;
					}
				}
				if (i == CLRObjectData.Count)
				{   
					break; 
				}
				((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).ObjectInstance = null;
				releaseStoredObjects(((CLRObjectRecord)CLRObjectData[CLRObjRecIndex]).storedObjects);
			}
			return;
		}
		#endregion
		}
	}
