/*
 * Loads a TestWorkflow from a XAML file in three passes, each reopening the file by name.
 * TryUpgrade rewrites an old CLR namespace mapping to the Workflow namespace. VerifyTypes walks
 * the XAML node stream and rejects objects or non-directive members from types outside
 * LoadableTypes. Only then is the file given to XamlReader.Load, so verification sees the upgraded
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Markup;

namespace Workflow
{
    public static class WorkflowLoader
    {
        /// <summary>
        /// These are the only types that may appear as objects, or declare members, in a verified
        /// file.
        /// </summary>
        private static readonly HashSet<Type> LoadableTypes = new HashSet<Type>
        {
            typeof(TestWorkflow),
            typeof(WorkflowStep),
            typeof(Setters),
            typeof(Getters),
            typeof(Checks),
            typeof(Setter),
            typeof(Getter),
            typeof(Check),
            typeof(Condition),
            typeof(string),
            typeof(int)
        };

        public static TestWorkflow Load(string fileName)
        {
            TryUpgrade(fileName);
            VerifyTypes(fileName);

            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            {
                // The cast throws InvalidCastException if the root is another allowed type, such
                // as a lone WorkflowStep.
                return (TestWorkflow)XamlReader.Load(stream);
            }
        }

        private static void TryUpgrade(string fileName)
        {
            // The file is rewritten in place only when the old mapping was found.
            var text = File.ReadAllText(fileName);
            // This is a plain text replacement, so the mapping changes wherever it occurs, not
            // only in xmlns declarations.
            var upgraded = text.Replace("clr-namespace:GALLANIX.DalleNix.Model;assembly=GALLANIX.DalleNix", "clr-namespace:Workflow;assembly=Workflow");

            if (upgraded != text)
            {
                File.WriteAllText(fileName, upgraded);
            }
        }

        private static void VerifyTypes(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
            using (var reader = new System.Xaml.XamlXmlReader(stream, XamlReader.GetWpfSchemaContext()))
            {
                while (reader.Read())
                {
                    if (reader.NodeType == System.Xaml.XamlNodeType.StartObject && !IsLoadable(reader.Type))
                    {
                        throw new XamlParseException("Type '" + reader.Type + "' is not allowed in a workflow file.");
                    }

                    // Directives are skipped, and every other member must be declared by an
                    // allowed type.
                    if (reader.NodeType == System.Xaml.XamlNodeType.StartMember && !reader.Member.IsDirective && !IsLoadable(reader.Member.DeclaringType))
                    {
                        throw new XamlParseException("Member '" + reader.Member + "' is not allowed in a workflow file.");
                    }
                }
            }
        }

        private static bool IsLoadable(System.Xaml.XamlType type)
        {
            // Types with no CLR underlying type, such as unresolved XAML types, are rejected.
            return type != null && type.UnderlyingType != null && LoadableTypes.Contains(type.UnderlyingType);
        }
    }
}
