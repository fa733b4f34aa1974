/*
 * Class attribute that attaches a URL string, read back through Url.
 */
using System;
  
namespace Skipper.Core.Attributes;

[AttributeUsage(AttributeTargets.Class)]
public class HelpLinkAttribute(string url) : Attribute
{
    public string Url => url;
}
