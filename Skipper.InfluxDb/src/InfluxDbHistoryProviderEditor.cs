/*
 * Builds a plain text box for editing a history data set's provider configuration as raw text.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Skipper.Core.Attributes;
using Skipper.Core.Content;

namespace Skipper.InfluxDb
{
    /// <seealso cref="Skipper.Core.Attributes.IHistoryDataEditorFactory" />
    internal class InfluxDbHistoryProviderEditor : IHistoryDataEditorFactory
    {
        #region IHistoryDataEditorFactory implementation

        /// <summary>
        /// Builds the editor control for the <see cref="Avalonia.Controls.Control" />.
        /// </summary>
        /// <param name="historyDataSet">The history data set.</param>
        public Control Build(HistoryDataSet historyDataSet)
        {
            var control = new TextBox()
            {
                DataContext = historyDataSet,
            };
            // A two-way binding on the data set's ProviderConfiguration writes each edit straight
            // back to the data set, with no parsing or checking done here.
            control[!TextBox.TextProperty] = new Avalonia.Data.Binding(nameof(historyDataSet.ProviderConfiguration))
            {
                Mode = Avalonia.Data.BindingMode.TwoWay
            };
            return control;
        }

        #endregion
    }
}
