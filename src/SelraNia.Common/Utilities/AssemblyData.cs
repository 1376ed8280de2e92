/*
 * Reads the product name, company and version once, from the attributes of the assembly that
 * contains this class, and exposes them through one shared instance.
 */
using System;
using System.Reflection;

namespace SelraNia.Common.Utilities
{
	/// <summary>The product's name, company and version, from the server assembly's attributes.</summary>
	public sealed class AssemblyData
	{
		private const string DefaultProduct = "SelraNia";
		/// <summary>
		/// Built during type initialization, so a failure here surfaces as a
		/// TypeInitializationException on first use.
		/// </summary>
		private static readonly AssemblyData instance = new AssemblyData(typeof(AssemblyData).Assembly);

		private AssemblyData(Assembly assembly)
		{
			AssemblyProductAttribute product = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));
			AssemblyCompanyAttribute company = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
			// A missing or empty product attribute falls back to DefaultProduct, while a missing
			// company attribute gives an empty string.
			Product = product != null && !string.IsNullOrEmpty(product.Product) ? product.Product : DefaultProduct;
			Company = company != null ? company.Company : string.Empty;
			Version = assembly.GetName().Version;
		}

		public static AssemblyData Instance
		{
			get { return instance; }
		}

		public string Product { get; private set; }
		public string Company { get; private set; }
		public Version Version { get; private set; }
	}
}
