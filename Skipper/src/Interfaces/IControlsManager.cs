/*
 * Declares a registry of ControlFactory entries and a lookup from a SkipperControl to a nullable
 * SkipperControlModel.
 */
using Skipper.Core.Content;
using Skipper.Core.Models;
using System;
using System.Collections.Generic;

namespace Skipper.Interfaces
{
    public interface IControlsManager
    {
        IEnumerable<ControlFactory> Factories { get; }
        /// <summary>
        /// T needs a public parameterless constructor, and the new-control callback is optional.
        /// </summary>
        void Register<T>(string name, string group, Action<SkipperControl>? newControlFactory = null) where T : SkipperControlModel, new();
        void Register(ControlFactory factory);
        SkipperControlModel? GetControl(SkipperControl control);
    }
}
