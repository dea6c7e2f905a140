/*
 * Builds a .csproj file from a template: it loads the MSBuild template, rewrites template paths
 * relative to the output directory, expands variables in every attribute and text node, appends
 * item groups for references, source files and project references, then saves. WriteCsProj runs
 * the steps in a fixed order. Template references are gathered into the ignore list before
 * generated references are added. Injected project XML lands before post-build events are merged,
 * so its PostBuildEvent elements are merged too. Elements are looked up and created in the MSBuild
 * namespace held in ns, and the template is found through the [CsProjectTemplatePath] variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ProjenyLib.Util;

namespace ProjenyLib.PackageManager.CustomSolution
{
	internal static class CsProjWriter
	{
		/// <summary>
		/// MSBuild namespace; the template root gets it as default when it has none, so every
		/// ns-qualified lookup below can match.
		/// </summary>
		static readonly XNamespace ns = XNamespace.Get("http://schemas.microsoft.com/developer/msbuild/2003");

		public static void WriteCsProj(IPackageContext pc, CsProjFile inParams)
		{
			VsProjectInfo csProjInfo = inParams.CsProjInfo;
			if (csProjInfo == null)
			{
				throw new ArgumentNullException("CsProjInfo");
			}

			// Directory of the csproj being written; hint paths, compile includes and project
			// references are all made relative to it.
			string outputDir = Path.GetDirectoryName(csProjInfo.OutputPath);

			string csProjTemplatePath = pc.Vars.Expand("[CsProjectTemplatePath]");
			var doc = XDocument.Load(csProjTemplatePath);

			// Set default namespace
			if (doc.Root.GetDefaultNamespace() == XNamespace.None)
				doc.Root.SetDefaultNamespace(ns);

			// Relative paths in the template are resolved against the template's folder, then
			// re-expressed relative to outputDir.
			FixItemGroupReferenceHintPaths(pc, doc, csProjTemplatePath, outputDir);
			FixPropertyGroupOutputPath(pc, doc, csProjTemplatePath, outputDir, "OutputPath");
			FixPropertyGroupOutputPath(pc, doc, csProjTemplatePath, outputDir, "IntermediateOutputPath");
			FixPropertyGroupOutputPath(pc, doc, csProjTemplatePath, outputDir, "BaseIntermediateOutputPath");

			AddWarningLevels(pc, doc);

			// Expands variables in every attribute and every direct text node of every element in
			// the document.
			foreach (var xElem in doc.Descendants())
			{
				foreach (var xAttr in xElem.Attributes())
				{
					xAttr.Value = ExpandText(pc, xAttr.Value);
				}

				foreach (var xNode in xElem.Nodes().OfType<XText>())
				{
					xNode.Value = ExpandText(pc, xNode.Value);
				}
			}

			// When the caller supplies a list, the template's references are added to that same
			// list object.
			var refsToIgnore = inParams.RefsToIgnore ?? new List<string>();

			// Each Reference and PackageReference in the template needs an Include attribute.
			foreach (var refElem in doc.Descendants(ns + "ItemGroup").Elements(ns + "Reference"))
			{
				refsToIgnore.Add(refElem.Attribute("Include").Value);
			}

			foreach (var refElem in doc.Descendants(ns + "ItemGroup").Elements(ns + "PackageReference"))
			{
				refsToIgnore.Add(refElem.Attribute("Include").Value);
			}

			// Template references are skipped here, so a name already in the template is not
			// written twice.
			var refGroupElem = doc.Root.AddElement(ns + "ItemGroup");
			PopulateReferenceItemGroup(refGroupElem, outputDir, inParams.RefItems, refsToIgnore);

			// Compile items are only listed for non-SDK projects; SDK-style projects include
			// source files by default globbing.
			if (CanIncludeCompileItems(doc))
			{
				var compileGroupElem = doc.Root.AddElement(ns + "ItemGroup");
				// Empty when there is no schema; PopulateCompileItemGroup asserts it is non-empty
				// when direct file references are used.
				string packageParentDir = csProjInfo.PackageSchema?.ProjectPackageParentDir ?? string.Empty;
				PopulateCompileItemGroup(pc, compileGroupElem, outputDir, inParams.Files, 
					inParams.IsUsingDirectFileReferences, packageParentDir);
			}

			var projRefGroupElem = doc.Root.AddElement(ns + "ItemGroup");
			PopulateProjectReferenceItemGroup(projRefGroupElem, outputDir, csProjInfo);

			// SetPropertyGroupElement ignores null or empty values, so a missing schema leaves the
			// template's values untouched.
			SetPropertyGroupElement(pc, doc, "ProjectGuid", "{" + csProjInfo.ProjectGuid + "}");
			SetPropertyGroupElement(pc, doc, "AssemblyName", csProjInfo.AssemblyName);

			SetPropertyGroupElement(pc, doc, "GenerateSerializationAssemblies", "Off");
			SetPropertyGroupElement(pc, doc, "OutputType", csProjInfo.PackageSchema?.AssemblyOutputType);
			SetPropertyGroupElement(pc, doc, "TargetFramework", csProjInfo.PackageSchema?.AssemblyTargetFramework);
			SetPropertyGroupElement(pc, doc, "RootNamespace", csProjInfo.PackageSchema?.AssemblyRootNamespace);
			SetPropertyGroupElement(pc, doc, "DefineConstants", inParams.Defines);
			// Only this property is created when the template lacks it.
			SetPropertyGroupElement(pc, doc, "DefaultItemExcludes", GetDefaultItemExcludes(inParams), autoAdd: true);

			if (csProjInfo.PackageSchema != null)
			{
				foreach (var sysDep in csProjInfo.PackageSchema.SystemDependencies)
				{
					if (!refsToIgnore.Contains(sysDep))
					{
						var sysDepElem = refGroupElem.AddElement(ns + "Reference");
						sysDepElem.SetAttributeValue("Include", sysDep);
					}
				}
			}

			// The fragment may hold several top-level elements; the DummyRoot wrapper makes it
			// parse as one element. Each PropertyGroup goes directly after the last existing one
			// and each ItemGroup after the last ItemGroup (the generated ones included), so
			// several injected groups of one kind end up in reverse order.
			string projXmlStr = csProjInfo.PackageSchema?.AssemblyProjectXml;
			if (!string.IsNullOrEmpty(projXmlStr))
			{
				var lastPropGroupElem = doc.Root.Elements(ns + "PropertyGroup").LastOrDefault();
				var lastItemGroupElem = doc.Root.Elements(ns + "ItemGroup").LastOrDefault();

				Assert.IsNotNull(lastPropGroupElem);
				Assert.IsNotNull(lastItemGroupElem);

				string dummyRootStr = "<DummyRoot>" + projXmlStr + "</DummyRoot>";
				var newRootElem = ParseXml(pc, ns, dummyRootStr);

				// ToArray snapshots the children before the document is changed.
				foreach (var elem in newRootElem.Elements().ToArray())
				{
					if (elem.Name == ns + "PropertyGroup")
						lastPropGroupElem.AddAfterSelf(elem);
					else if (elem.Name == ns + "ItemGroup")
						lastItemGroupElem.AddAfterSelf(elem);
					else
						doc.Root.Add(elem);
				}
			}

			// Runs after injection so every PostBuildEvent, template or injected, is merged into
			// one.
			FixPostBuildEvents(pc, doc);

			pc.Sys.CreateParentDirectory(csProjInfo.OutputPath);
			doc.Save(csProjInfo.OutputPath);
		}

		/// <summary>
		/// True only for the WinExe and Exe output types from the package info.
		/// </summary>
		static bool IsExe(IPackageContext pc)
		{
			string outputType = pc.PackageInfo.AssemblyOutputType;
			if (outputType == "WinExe" || outputType == "Exe")
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Splits on '\n' and expands variables line by line before parsing. Unqualified elements
		/// are then moved into ns, so a parsed &lt;PostBuildEvent&gt; matches ns +
		/// "PostBuildEvent".
		/// </summary>
		static XElement ParseXml(IProjenyContext pc, XNamespace ns, string sourceXml)
		{
			var lines = sourceXml.Split('\n').ToList();
			lines = lines.Select((x) => pc.Vars.Expand(x)).ToList();
			string fixedSourceXml = lines.Join("\n");

			var xElem = XElement.Parse(fixedSourceXml);
			FixXmlNamespace(ns, xElem);

			return xElem;
		}

		/// <summary>
		/// Covers the element itself and all descendants. Only elements with no namespace are
		/// renamed; explicit namespaces and attributes are left alone.
		/// </summary>
		static void FixXmlNamespace(XNamespace ns, XElement xmlElem)
		{
			var allXmlElems = xmlElem.Descendants().Append(xmlElem);

			foreach (var tempXmlElem in allXmlElems)
			{
				if (tempXmlElem.Name.Namespace == XNamespace.None)
				{
					tempXmlElem.Name = ns + tempXmlElem.Name.LocalName;
				}
			}
		}

		/// <summary>
		/// Targets each PropertyGroup holding an OutputPath at any depth. Lists are joined with
		/// commas, e.g. NoWarn entries CS0168 and CS0219 give "CS0168,CS0219". An empty list adds
		/// no element. Throws when no such group exists.
		/// </summary>
		static void AddWarningLevels(IProjenyContext pc, XDocument xDoc)
		{
			var pathElems = xDoc.Descendants(ns + "PropertyGroup").Where(x => x.Descendants(ns + "OutputPath").Any());

			if (!pathElems.Any())
			{
				throw new ProjenyException("'PropertyGroup\\OutputPath' not found in '" + xDoc.BaseUri + "'");
			}

			string warnAsErrorStr = pc.Config.Compilation.WarnAsError.Join(",");
			string noWarnStr = pc.Config.Compilation.NoWarn.Join(",");

			foreach (var pathElem in pathElems)
			{
				if (!string.IsNullOrEmpty(warnAsErrorStr))
				{
					pathElem.Add(new XElement(ns + "WarnAsError", warnAsErrorStr));
				}

				if (!string.IsNullOrEmpty(noWarnStr))
				{
					pathElem.Add(new XElement(ns + "NoWarn", noWarnStr));
				}
			}
		}

		static string GetDefaultItemExcludes(CsProjFile csprojInfo)
		{
			string outStr = string.Empty;

			foreach (string dir in csprojInfo.CsProjInfo.ExcludeFolders)
			{
				outStr += ";" + Path.Combine(dir, "**");
			}

			if (!string.IsNullOrEmpty(outStr))
			{
				Assert.That(outStr[0] == ';');
				outStr = "$(DefaultItemExcludes)" + outStr;
			}

			return outStr;
		}

		/// <summary>
		/// Sets every matching element in any PropertyGroup. It skips elements with a Condition and
		/// elements whose value refers to themselves, e.g. DefineConstants containing
		/// $(DefineConstants). With autoAdd, a new element goes into the default group only when
		/// nothing was set.
		/// </summary>
		static void SetPropertyGroupElement(
			IPackageContext pc, XDocument xDoc, string elementName, string newValue, bool autoAdd = false)
		{
			if (string.IsNullOrEmpty(newValue))
			{
				return;
			}

			bool valueSet = false;
			foreach (var xElem in xDoc.Descendants(ns + "PropertyGroup").Elements(ns + elementName))
			{
				if (xElem.Attribute("Condition") != null)
				{
					pc.Log.Verbose("WriteCsProj: Skip setting '" + elementName + "'; Found 'Condition' attribute.");
				}
				else if (xElem.Value.Contains("$(" + elementName + ")"))
				{
					pc.Log.Verbose("WriteCsProj: Skip setting '" + elementName + "'; Found recursive reference.");
				}
				else
				{
					xElem.Value = newValue;
					valueSet = true;
				}
			}

			if (autoAdd && !valueSet)
			{
				var propGroup = GetDefaultPropertyGroup(pc, xDoc);
				propGroup.AddElement(ns + elementName).Value = newValue;
			}
		}

		/// <summary>
		/// Last root-level PropertyGroup without a Condition attribute.
		/// </summary>
		static XElement GetDefaultPropertyGroup(IPackageContext pc, XDocument xDoc)
		{
			var unconditionalPropGroup = xDoc.Root.Elements(ns + "PropertyGroup").Where(
				x => x.Attribute("Condition") == null).LastOrDefault();

			if (unconditionalPropGroup != null)
				return unconditionalPropGroup;

			string projTemplatePath = pc.Vars.Expand("[CsProjectTemplatePath]");
			throw new ProjenyException("Default PropertyGroup not found in csproj template" +
				$" '{projTemplatePath}'\nPossible solution: Add empty PropertyGroup to template.");
		}

		/// <summary>
		/// Treats the project as SDK-style when Microsoft.NET.Sdk appears as a Project Sdk
		/// attribute, as the text of an Sdk element, or as an Import Sdk attribute. The comparison
		/// is case-insensitive but exact, so other SDK names do not match.
		/// </summary>
		static bool CanIncludeCompileItems(XDocument xDoc)
		{
			var strcmp = StringComparer.InvariantCultureIgnoreCase;

			string dotnetSdk = "Microsoft.NET.Sdk";

			bool xStrEquals(string x)
			{
				return strcmp.Equals(x, dotnetSdk);
			};

			bool sdkAttribute = xDoc.Descendants(ns + "Project").
				Attributes("Sdk").Any((x) => xStrEquals(x.Value));

			if (sdkAttribute)
				return false;

			bool sdkElem = xDoc.Descendants(ns + "Project").Descendants(ns + "Sdk").Any(
				(x) => xStrEquals(x.Value));

			if (sdkElem)
				return false;

			bool importAttribute = xDoc.Descendants(ns + "Import").Attributes(
				"Sdk").Any((x) => xStrEquals(x.Value));

			if (importAttribute)
				return false;

			return true;
		}

		/// <summary>
		/// Empty input returns empty. A relative value is resolved against the template's folder to
		/// an absolute path, e.g. bin\ beside a template in C:\T becomes C:\T\bin\, and then made
		/// relative to outputDir. A rooted value skips the template step.
		/// </summary>
		static string FixCsProjPath(IProjectContext pc, string inputPath, string csProjTemplatePath, string outputDir)
		{
			if (string.IsNullOrEmpty(inputPath))
			{
				return string.Empty;
			}

			string refStr = pc.Vars.Expand(inputPath);

			if (!Path.IsPathRooted(refStr))
			{
				refStr = Path.Combine(Path.GetDirectoryName(csProjTemplatePath), refStr);
				refStr = Path.GetFullPath(refStr);
			}

			refStr = PathUtil.GetRelativePath(outputDir, refStr);

			return refStr;
		}

		/// <summary>
		/// Merges all PostBuildEvent elements into one new PropertyGroup at the end of the root.
		/// </summary>
		static void FixPostBuildEvents(IProjenyContext pc, XDocument xDoc)
		{
			var postBuildElems = xDoc.Descendants(ns + "PostBuildEvent").ToList();
			if (!postBuildElems.Any())
			{
				return;
			}

			var commandList = new List<string>();
			foreach (var pbElem in postBuildElems)
			{
				// XText.ToString escapes the command text so it can be embedded in the XML string
				// parsed below.
				commandList.Add(new XText(pbElem.Value).ToString());

				// A PropertyGroup left without child elements is removed along with the event.
				var parentElem = pbElem.Parent;
				pbElem.Remove();
				// Check if PropertyGroup is now empty.
				if (!parentElem.HasElements)
				{
					parentElem.Remove();
				}
			}

			// The joiner is escaped because the string is parsed as XML, e.g. commands a and b
			// become "a & b" in the element value, so they run in sequence. ParseXml also expands
			// variables in the merged text again.
			string postBuildEventCmd = string.Join(" &amp; ", commandList);

			string newXmlStr = string.Empty;
			newXmlStr += "<PropertyGroup>";
			newXmlStr += "  <PostBuildEvent>" + postBuildEventCmd + "</PostBuildEvent>";
			newXmlStr += "</PropertyGroup>";

			var newPropGroupElem = ParseXml(pc, ns, newXmlStr);
			xDoc.Root.Add(newPropGroupElem);
		}

		/// <summary>
		/// Only HintPath elements under Reference items inside ItemGroups are rewritten.
		/// </summary>
		static void FixItemGroupReferenceHintPaths(
			IProjectContext pc, XDocument xDoc, string csProjTemplatePath, string outputDir)
		{
			var hintPathElems = xDoc.Descendants(ns + "ItemGroup").Elements(ns + "Reference").Elements(ns + "HintPath");
			foreach (var refElem in hintPathElems)
			{
				string refStr = pc.Vars.ExpandPath(refElem.Value);
				refElem.Value = FixCsProjPath(pc, refStr, csProjTemplatePath, outputDir);
			}
		}

		/// <summary>
		/// Called once for each of OutputPath, IntermediateOutputPath and
		/// BaseIntermediateOutputPath.
		/// </summary>
		static void FixPropertyGroupOutputPath(
			IProjectContext pc, XDocument xDoc, string csProjTemplatePath, string outputDir, string outputElemName)
		{
			var outpathElems = xDoc.Descendants(ns + "PropertyGroup").Elements(ns + outputElemName);
			foreach (var oppElem in outpathElems)
			{
				oppElem.Value = FixCsProjPath(pc, oppElem.Value, csProjTemplatePath, outputDir);
			}
		}

		/// <summary>
		/// Sorted by Name, then HintPath, for stable output; the ignore list matches exact names.
		/// Hint paths must be rooted (asserted). They become relative only when they start with
		/// outputDir, a plain prefix test; otherwise they stay absolute.
		/// </summary>
		static void PopulateReferenceItemGroup(
			XElement itemGroupElem, string outputDir, IEnumerable<ReferenceInfo> refItems, IEnumerable<string> refsToIgnore)
		{
			var sortedRefs = refItems.OrderBy(x => x.Name).ThenBy(x => x.HintPath);

			foreach (var refInfo in sortedRefs)
			{
				if (refsToIgnore.Contains(refInfo.Name))
				{
					continue;
				}

				var refElem = itemGroupElem.AddElement(ns + "Reference");
				refElem.SetAttributeValue("Include", refInfo.Name);

				if (!string.IsNullOrEmpty(refInfo.HintPath))
				{
					string refStr = refInfo.HintPath;
					Assert.That(Path.IsPathRooted(refStr), $"Invalid path '{refStr}'");

					refStr = Path.GetFullPath(refStr);
					if (refStr.StartsWith(outputDir))
					{
						refStr = PathUtil.GetRelativePath(outputDir, refStr);
					}

					refElem.AddElement(ns + "HintPath").Value = refStr;
				}

				refElem.AddElement(ns + "Private").Value = ShouldReferenceBeCopyLocal(refInfo.Name) ? "True" : "False";
			}
		}

		/// <summary>
		/// Files are sorted for stable output. An App.xaml file becomes the ApplicationDefinition
		/// and requires WinExe, otherwise this throws; other .xaml files become Page. .cs files
		/// become Compile and anything else None. The checks are case-sensitive.
		/// </summary>
		static void PopulateCompileItemGroup(
			IPackageContext pc, XElement itemGroupElem, string outputDir, IEnumerable<string> files, 
			bool isUsingDirectFileReferences = false, string packageDir = null)
		{
			var sortedFiles = files.OrderBy(x => x);

			Assert.That(!isUsingDirectFileReferences || !string.IsNullOrEmpty(packageDir), 
				"'packageDir' required if 'isUsingDirectFileReferences' is true");

			foreach (var file in sortedFiles)
			{
				XElement sourceElem;

				if (file.EndsWith(".xaml"))
				{
					string appFileName = "App.xaml";

					string reqOutType = "WinExe";
					bool isAppDef = Path.GetFileName(file) == appFileName;

					if (isAppDef && pc.PackageInfo.AssemblyOutputType != reqOutType)
					{
						throw new ProjenyException(
							"Package '" + pc.PackageName + "' contains ApplicationDefinition '" + appFileName 
							+ "'. AssemblyOutputType '" + reqOutType + "' expected, was '" 
							+ pc.PackageInfo.AssemblyOutputType + "'.");
					}

					sourceElem = itemGroupElem.AddElement(ns + (isAppDef ? "ApplicationDefinition" : "Page"));
					sourceElem.AddElement(ns + "SubType").Value = "Designer";
					sourceElem.AddElement(ns + "Generator").Value = "MSBuild:Compile";
				}
				else if (file.EndsWith(".cs"))
				{
					sourceElem = itemGroupElem.AddElement(ns + "Compile");
				}
				else
				{
					sourceElem = itemGroupElem.AddElement(ns + "None");
				}

				const string designerStr = ".Designer.cs";
				// Links a designer file to its form, e.g. Form1.Designer.cs gets DependentUpon
				// Form1.cs.
				if (file.EndsWith(designerStr))
				{
					string parentFile = Path.GetFileName(file);
					parentFile = parentFile.Remove(parentFile.Length - designerStr.Length);
					parentFile = parentFile + ".cs";
					sourceElem.AddElement(ns + "DependentUpon").Value = parentFile;
				}

				sourceElem.SetAttributeValue("Include", PathUtil.GetRelativePath(outputDir, file));
				// With direct file references, Link mirrors the file's place under the package
				// directory.
				if (isUsingDirectFileReferences)
				{
					sourceElem.SetAttributeValue("Link", PathUtil.GetRelativePath(packageDir, file));
				}
			}
		}

		/// <summary>
		/// Sorted by project name; ignored dependencies are skipped. Include is the path to the
		/// referenced csproj relative to outputDir, and the GUID is wrapped in braces.
		/// </summary>
		static void PopulateProjectReferenceItemGroup(XElement refGroupElem, string outputDir, VsProjectInfo csprojInfo)
		{
			var sortedDeps = csprojInfo.Dependencies.OrderBy(
				x => x.CsProjectName);

			foreach (var refProjInfo in sortedDeps)
			{
				if (refProjInfo.IsIgnored)
				{
					continue;
				}

				var refProjElem = refGroupElem.AddElement(ns + "ProjectReference");
				refProjElem.SetAttributeValue("Include", PathUtil.GetRelativePath(
					outputDir, refProjInfo.OutputPath));

				refProjElem.AddElement(ns + "Project").Value = "{" + refProjInfo.ProjectGuid + "}";
				refProjElem.AddElement(ns + "Name").Value = refProjInfo.CsProjectName;
			}
		}

		/// <summary>
		/// Only System and System.Core are marked not to be copied locally.
		/// </summary>
		static bool ShouldReferenceBeCopyLocal(string refName)
		{
			if (refName == "System") return false;
			if (refName == "System.Core") return false;

			return true;
		}

		/// <summary>
		/// Returns the expanded text, or the original string when expansion changes nothing.
		/// </summary>
		static string ExpandText(IPackageContext pc, string valueStr)
		{
			string expanded = pc.Vars.Expand(valueStr);
			if (expanded == valueStr)
			{
				return valueStr;
			}

			return expanded;
		}
	}
}
