/*
 * Declares how a SkipperModel and its SkipperControl entries are loaded, saved to streams,
 * converted to and from strings, and turned into Avalonia controls. It also keeps per-type control
 * defaults, which are read by control or by type name, set per type and saved asynchronously.
 */
using Avalonia.Controls;
using Newtonsoft.Json;
using Skipper.Core.Content;
using Skipper.Core.Models;
using Skipper.Interfaces;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Skipper.Core.Interfaces
{
    public interface ISkipperUILoader
    {
        void Load(SkipperModel stream);
        Task SaveToStream(SkipperModel model, Stream stream);
        Control BuildControl(UserPageContext context, SkipperControl controlModel);
        ControlDefaults GetControlDefaults(SkipperControl control);
        ControlDefaults GetControlDefaults(string controlType);
        JsonSerializerSettings SerializerSettings { get; }

        string Serialize(SkipperControl control);
        SkipperControl Deserialize(string json);
        void LoadPage(SkipperPage page, IControlsManager factory);

        void SetControlDefaults(string type, Dictionary<string, string> defaultValues);

        Task SaveControlDefaults();
        Task<SkipperModel> LoadFromStream(Stream stream);
        Task<string> GetModelJson(SkipperModel model);

        /// <summary>
        /// Unlike BuildControl, this takes no UserPageContext and returns a nullable Control, so
        /// callers must handle null.
        /// </summary>
        Control? BuildPreviewControl(SkipperControl control);
    }
}
