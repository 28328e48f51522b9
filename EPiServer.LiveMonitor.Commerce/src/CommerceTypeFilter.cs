/*
 * Limits tracking to catalog nodes, products and variations by passing this assembly's name and
 * those three types to the base filter.
 */
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.LiveMonitor.Services;
using System;
using System.Collections.Generic;

namespace EPiServer.LiveMonitor.Commerce
{
    public class CommerceTypeFilter : TypeFilter
    {
        public CommerceTypeFilter()
            : base(
                Settings.ExecutingAssemblyName,
                new List<Type>() { typeof(NodeContent), typeof(ProductContent), typeof(VariationContent) })
        {
        }
    }
}
