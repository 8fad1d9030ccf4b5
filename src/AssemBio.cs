/*
 * Looks up a class by name, in the given module if there is one and otherwise in the assembly, and
 * then searches its methods for one whose name and parameters fit a set of argument values. The
 * constructor binds the assembly and module. Each FindMethod call sets MethodFound and
 * MatchedMethod, and on failure sets ErrorDescription; the caller reads these fields afterwards.
 * Overloads are tried in the order reflection returns them, and the first one that accepts every
 * argument wins. Some arguments may be converted in place in the caller's array along the way.
 */
using System;
using System.Reflection;

namespace NetCache
{
	public class AssemBio
	{
		/// <summary>
		/// This is written only on failure. A successful search returns before setting it, so it
		/// keeps any text from an earlier call.
		/// </summary>
		public string ErrorDescription = "";

		/// <summary>
		/// This is set for every method whose name matches, so after a failed search it holds the
		/// last candidate tried rather than one that fits.
		/// </summary>
		public System.Reflection.MethodInfo MatchedMethod;

		public bool MethodFound = false;

		private System.Type classType;

		private int ItemPointer = 0;

		private System.Type ItemType;

		private System.TypeCode ItemTypeCode;

		private System.Reflection.Module LoadedModule;

		private System.Reflection.MethodInfo[] MethodList;

		private System.Reflection.ParameterInfo[] Params;

		private System.Type ParamType;

		private System.TypeCode ParamTypeCode;

		private System.Reflection.Assembly thisAssy;
		

		public AssemBio(System.Reflection.Assembly assy, System.Reflection.Module loadedmodule)
		{
			this.thisAssy = assy;
			this.LoadedModule = loadedmodule;
		}

		public void FindMethod(string Class, string MethodName, ref object[] Items)
		{
			this.MethodFound = false;
			// Both lookups ignore case and return null instead of throwing when the name is
			// absent.
			this.classType = (this.LoadedModule != null ? this.LoadedModule.GetType(Class, false, true) : thisAssy.GetType(Class, false, true));
			if (this.classType == null)
			{
				this.ErrorDescription = string.Concat("NameSpace.Class Not found in Assembly \n", Class);
			}
			else
			{
				
                // DeclaredOnly leaves out inherited methods, so a method defined only in a base
                // class is never found.
                this.MethodList = this.classType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly | BindingFlags.IgnoreCase);
				int i = 0;
				while (i < this.MethodList.Length)
				{
					MethodInfo m = this.MethodList[i];
					if (string.Compare(MethodName, m.Name, true) != 0)
					{
						i++;
					}
					else
					{
						this.MatchedMethod = m;
						this.Params = m.GetParameters();
						// An empty array or a null first element means no arguments, which only a
						// parameterless method fits. Otherwise the counts must be equal, so three
						// values never match a two-parameter overload.
						if ( (Items.Length!=0) && (Items[0] != null) )
						{
							if (this.Params.Length == Items.Length)
							{
								this.ItemPointer = 0;
								// MethodFound is cleared at the start of each parameter and set at
								// its end, so a break at any position leaves it false; it ends
								// true only when every parameter passes.
								for (int j = 0; j < this.Params.Length; j++)
								{
									ParameterInfo par = this.Params[j];
									this.MethodFound = false;
									this.ParamType = par.ParameterType;
									this.ParamTypeCode = System.Type.GetTypeCode(this.ParamType);
									// A null argument takes the parameter's own type, so it passes
									// the checks for any parameter.
									this.ItemType = (Items[this.ItemPointer] != null ? Items[this.ItemPointer].GetType() : this.ParamType);
									this.ItemTypeCode = System.Type.GetTypeCode(this.ItemType);
									// Differing TypeCodes pass only for a by-reference parameter
									// whose type name begins with the argument's. For example, an
									// int passes for a ref int parameter, whose type reads
									// System.Int32& and has TypeCode Object.
									if (this.ParamTypeCode != this.ItemTypeCode)
									{
										if (this.ParamTypeCode != System.TypeCode.Object)
										{
											break;
										}
										if (!this.ParamType.ToString().EndsWith("&"))
										{
											break;
										}
										else if (!this.ParamType.ToString().StartsWith(this.ItemType.ToString(), System.StringComparison.Ordinal))
										{
											break;
										}
									}
									else if (this.ParamType != this.ItemType)
									{
                                        // Same TypeCode but different types, such as an int
                                        // argument for an enum parameter; the argument is replaced
                                        // in the caller's array, so a later candidate sees the
                                        // converted value. An object argument is passed as it is to
                                        // a parameter, or a by-reference one, of its own, a base class
                                        // or an interface type, and fits no other object parameter.
                                        if (this.ParamType.IsEnum)
                                        {
                                            Items[this.ItemPointer] = System.Enum.ToObject(this.ParamType, Items[this.ItemPointer]);
                                        }
                                        else if (this.ParamTypeCode == System.TypeCode.Object)
                                        {
                                            if (!(this.ParamType.IsByRef ? this.ParamType.GetElementType() : this.ParamType).IsAssignableFrom(this.ItemType))
                                            {
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            // This is reached when the TypeCode is the same but
                                            // the types differ, such as an enum argument for an
                                            // int parameter, which is replaced by its underlying
                                            // number.
                                            Items[this.ItemPointer] = System.Convert.ChangeType(Items[this.ItemPointer], this.ParamType);
                                        }
									}
									this.MethodFound = true;
									this.ItemPointer++;
								}
							}
						} else
						{
							if (this.Params.Length == 0)
							{
                                this.MethodFound = true;
                            } else
                            {
                                this.MethodFound = false;
                            }
						}
						// The first fitting overload ends the search; otherwise the next method is
						// tried.
						if (this.MethodFound)
						{
							return;
						}
						i++;
					}
				}
				// Lists the class, the method and each argument's TypeCode, for example P1: Int32
				// followed by P2: String.
				this.ErrorDescription = string.Concat("Method Not Found\nClass: ", Class, "\nMethod: ", MethodName, "\n");
				if (Items.Length == 0 || Items[0] == null)
				{
					this.ErrorDescription += "No Parameters\n";
				}
				else
				{
					this.ItemPointer = 0;
					while (this.ItemPointer < Items.Length)
					{
						// A null argument after the first is listed with TypeCode Empty.
						this.ItemType = (Items[this.ItemPointer] != null ? Items[this.ItemPointer].GetType() : null);
						this.ItemTypeCode = System.Type.GetTypeCode(this.ItemType);
						this.ErrorDescription = string.Concat(this.ErrorDescription, "P", (this.ItemPointer + 1).ToString(), ": ", this.ItemTypeCode.ToString(), "\n");
						this.ItemPointer++;
					}
				}
			}
		}
	}
}
