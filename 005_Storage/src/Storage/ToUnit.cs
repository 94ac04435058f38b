/*
 * Converts numbers between units. A ToUnit either multiplies by a fixed factor or runs a C#
 * expression in fVal, compiled in memory when it is built and invoked by reflection.
 * ToUnitCollection keys ToUnit targets by unit, and FromUnit groups those targets under one source
 * unit. UnitConversionCollection keys the FromUnits by source unit, so a from/to pair leads to one
 * ToUnit. A conversion from a unit to itself returns the value unchanged unless a rule for that
 * pair was added.
 */
using System;
using System.Reflection;
using System.CodeDom.Compiler;
using Microsoft.CSharp;

namespace TELTANEX.VALRIBEX.Storage
{
	public class ToUnit
	{
		/// <summary>
		/// Used only when no expression was compiled; the expression constructor leaves it at 0.
		/// </summary>
		public double Factor;
		public eSvUnits Type;
		private Assembly ConversionAssembly;
		private object ConversionInstance; // System.Object: the compiled Eval instance
		private MethodInfo ConversionMethod;

		public ToUnit(eSvUnits type, double toFactor)
		{
			Type = type;
			Factor = toFactor;
		}

		public ToUnit(eSvUnits type, string ConversionEquation)
		{
			Type = type;
			// A null or empty equation leaves ConversionMethod null, so Convert falls back to
			// multiplying by Factor, which is 0 here.
			if ((ConversionEquation != null) && (ConversionEquation != ""))
			{
				string Source = "";
				string cr = "\r\n";

				Source += "using System;" + cr;

				Source += "namespace TELTANEX.VALRIBEX.Storage.Conversion" + cr;
				Source += "{" + cr;
				Source += "    public class Eval" + cr;
				Source += "    {" + cr;
				Source += "        public double Result(double fVal)" + cr;
				Source += "        {" + cr;
				Source += "            return(System.Convert.ToDouble (" + cr;
				// The expression becomes the body of Result and can refer to the parameter fVal;
				// for example "fVal * 9 / 5 + 32" makes Convert(100) return 212.
				Source += ConversionEquation + cr;
				Source += "            ));" + cr;
				Source += "        }" + cr;
				Source += "    }" + cr;
				Source += "}" + cr;
				ConversionAssembly = BuildAssembly(Source);
				if (ConversionAssembly == null)
					throw (new Exception("Unable to Compile expression '" + ConversionEquation + "'"));
				// The name passed here must match the namespace and class in the generated source,
				// or CreateInstance returns null.
				ConversionInstance = ConversionAssembly.CreateInstance("TELTANEX.VALRIBEX.Storage.Conversion.Eval");
				Type InstanceType = ConversionInstance.GetType();
				ConversionMethod = InstanceType.GetMethod("Result");
			}
		}

		private Assembly BuildAssembly(string code)
		{
			CSharpCodeProvider Csc = new CSharpCodeProvider();
			CompilerParameters Cp = new CompilerParameters();
			Cp.GenerateExecutable = false;
			// The assembly is built in memory only. Any compile errors are collected with their
			// line and column into the thrown message.
			Cp.GenerateInMemory = true;

			CompilerResults Cr = Csc.CompileAssemblyFromSource(Cp, code);

			if (Cr.Errors.HasErrors)
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder("Compiler Errors :\r\n");
				foreach (CompilerError ce in Cr.Errors)
				{
					sb.AppendFormat("Line {0},{1}\t: {2}\n", ce.Line, ce.Column, ce.ErrorText);
				}
				throw (new Exception(sb.ToString()));
			}
			return (Cr.CompiledAssembly);
		}

		public double Convert(double dVal)
		{
			if (ConversionMethod != null)
				return((double)ConversionMethod.Invoke(ConversionInstance, new object[1] { dVal }));
			else
				return(dVal * Factor);
		}
	}

	public class ToUnitCollection : System.Collections.DictionaryBase
	{
		public ToUnitCollection()
		{
			Dictionary.Clear();
		}

		public bool Contains(eSvUnits type)
		{
			return(Dictionary.Contains(type));
		}

		public void Add(ToUnit t)
		{
			// Only one ToUnit is allowed per target unit; adding a second for the same target
			// throws.
			if (Contains(t.Type))
				throw(new Exception("Can't add duplicate ToFactor"));
			Dictionary[t.Type] = t;
		}
		public ToUnit this[eSvUnits type]
		{
			get
			{
				return((ToUnit)Dictionary[type]);
			}
		}

		public System.Collections.ICollection Collection
		{
			get
			{
				return(Dictionary.Values);
			}
		}
	}

	public class FromUnit
	{
		public ToUnitCollection ToFactors;
		public eSvUnits Type;
		public eCollapseType Collapsible = eCollapseType.Both;
		private string _Name;

		public FromUnit(eSvUnits type)
		{
			Type = type;
			ToFactors = new ToUnitCollection();
		}

		public string Name
		{
			get
			{
				// Falls back to the enum's text, so a unit with no name set still has a name that
				// Parse can match.
				if ((_Name != null) && (_Name.Length > 0))
					return(_Name);
				return(Type.ToString());
			}
			set
			{
				_Name = value;
			}
		}
	}

	public class UnitConversionCollection : System.Collections.DictionaryBase
	{
		public UnitConversionCollection()
		{
			Dictionary.Clear();
		}

		public eSvUnits Parse(string Name)
		{
			// Compares case-sensitively with each source unit's name, and returns none when
			// nothing matches.
			foreach (FromUnit f in Collection)
			{
				if (String.Compare(Name, f.Name) == 0)
					return (f.Type);
			}	
			return(eSvUnits.none);
		}

		public string[] GetNames(eSvUnits UnitsSet)
		{
			// When the value's text is a comma-separated list of names, each part is parsed back
			// and replaced by its FromUnit's display name. For this to work, every part must have
			// been added as a source unit.
			string NameString = UnitsSet.ToString();
			string[] Names = NameString.Split(',');
			for (int i = 0; i < Names.Length; i++)
			{
				eSvUnits u = (eSvUnits)Enum.Parse(typeof(eSvUnits), Names[i].Trim());
				Names[i] = this[u].Name;
			}
			return(Names);
		}

		public bool Contains(eSvUnits from, eSvUnits to)
		{
			// A unit always counts as convertible to itself, even when no rule is stored for it.
			if (from == to)
				return(true);

			return(Dictionary.Contains(from) && this[from].ToFactors.Contains(to));
		}

		public void Add(eSvUnits from, eSvUnits to, double dVal)
		{
			// Reuses the existing FromUnit for this source or creates one. ToUnitCollection.Add
			// throws if this target is already present.
			if (Dictionary.Contains(from))
				this[from].ToFactors.Add(new ToUnit(to, dVal));
			else
			{
				FromUnit t = new FromUnit(from);
				ToUnit tu = new ToUnit(to, dVal);
				t.ToFactors.Add(tu);
				Dictionary[from] = t;
			}
		}

		public void Add(eSvUnits from, eSvUnits to, string Expression)
		{
			if (Dictionary.Contains(from))
				this[from].ToFactors.Add(new ToUnit(to, Expression));
			else
			{
				FromUnit t = new FromUnit(from);
				ToUnit tu = new ToUnit(to, Expression);
				t.ToFactors.Add(tu);
				Dictionary[from] = t;
			}
		}

		public FromUnit this[eSvUnits from]
		{
			get
			{
				return((FromUnit)Dictionary[from]);
			}
		}

		public double Convert(double dVal, eSvUnits from, eSvUnits to)
		{
			// The identity shortcut applies only when from equals to and no explicit rule exists
			// for that pair. In every other case the stored ToUnit does the work, and a pair never
			// added fails on the null lookup.
			if ((from == to) && !(Dictionary.Contains(from) && this[from].ToFactors.Contains(to)))
				return(dVal);
			return(this[from].ToFactors[to].Convert(dVal));
		}

		public System.Collections.ICollection Collection
		{
			get
			{
				return(Dictionary.Values);
			}
		}
	}
}
