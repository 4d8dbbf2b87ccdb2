// Stand-in for the CLRTools library (not available): company/product of an assembly and its per-user config file.
using System;
using System.IO;
using System.Reflection;

namespace CLRTools
{
    public static class AssemblyUtils
    {
        /// <summary>
        /// Reads AssemblyCompany and AssemblyProduct from the type's assembly. A value not found leaves its
        /// argument unchanged. Returns true when both were found.
        /// </summary>
        public static bool GetCompanyAndProduct(Type type, ref string company, ref string product)
        {
            Assembly assembly = type.Assembly;
            var companyAttr = (AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute));
            var productAttr = (AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute));
            if (!string.IsNullOrEmpty(companyAttr?.Company))
                company = companyAttr.Company;
            if (!string.IsNullOrEmpty(productAttr?.Product))
                product = productAttr.Product;
            return !string.IsNullOrEmpty(companyAttr?.Company) && !string.IsNullOrEmpty(productAttr?.Product);
        }

        /// <summary>
        /// Full path of a per-user config file: ApplicationData/Company/Product/fileName, where fileName
        /// defaults to "{Product}.config" (e.g. "Krypton.config"). Missing company or product fall back to the
        /// assembly name. Neither the file nor its folder is created; callers do that.
        /// </summary>
        public static string GetAppDataConfigFile(Type type, string fileName = null)
        {
            string name = type.Assembly.GetName().Name;
            string company = name;
            string product = name;
            GetCompanyAndProduct(type, ref company, ref product);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, company, product, fileName ?? product + ".config");
        }
    }
}
