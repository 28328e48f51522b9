/*
 * Type filter registered as ITypeFilter, built from this assembly's name and a list holding only
 * PageData.
 */
using System;
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.LiveMonitor.Services;
using EPiServer.ServiceLocation;

namespace EPiServer.LiveMonitor.CMS
{
    [ServiceConfiguration(typeof(ITypeFilter))]
    public class CMSTypeFilter : TypeFilter
    {
        public CMSTypeFilter()
            : base(Settings.ExecutingAssemblyName, new List<Type> { typeof(PageData) })
        {
        }
    }
}
