/*
 * Turns an HTML node into the TFS steps XML by dispatching to node converters found by reflection.
 * The constructor creates one instance of each class in the Nodes namespace whose direct base
 * class is HtmlNodeConverter. Every instance receives the same converter list and the same
 * StepsModel, so converters can reach one another and all write into one model. Convert picks the
 * first converter whose tag list holds the node's name, runs it, and then serialises the shared
 * model.
 */
using HtmlAgilityPack;
using ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps.Nodes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps
{
    public class HtmlToStepsConverter
    {
        private const string @namespace = "ZaldaLor.Synchronizer.Tfs4jira2.Synchronization.Caster.AllInOne.Tfs.HtmlToSteps.Nodes";
        private List<IHtmlNodeConverter> AvailableNodeConverters { get; }
        private StepsModel StepsModel { get; set; }
        public HtmlToStepsConverter()
        {
            StepsModel = new StepsModel();
            AvailableNodeConverters = new List<IHtmlNodeConverter>();

            // Only direct subclasses match the BaseType test; a class deriving from a subclass of
            // HtmlNodeConverter is not picked up.
            foreach (var type in Assembly.GetExecutingAssembly().GetTypes().Where(t =>
                         t.Namespace == @namespace && t.IsClass && t.BaseType == typeof(HtmlNodeConverter)))
            {
                // The list is handed over while it is still being filled, so each converter holds
                // the same list and sees the ones added after it.
                AvailableNodeConverters.Add((IHtmlNodeConverter)Activator.CreateInstance(type, new object[] { AvailableNodeConverters, StepsModel }));
            }
        }


        public string Convert(HtmlNode node)
        {
            var converter = AvailableNodeConverters.Find(nodeConverter => nodeConverter.SupporrtedTags.Contains(node.Name));
            // The model is shared across calls, so the steps of an earlier conversion are dropped.
            StepsModel.Steps.Clear();
            converter.ConvertToStepsModel(node);
            return StepsModel.ConvertToXml();
        }
    }
}
