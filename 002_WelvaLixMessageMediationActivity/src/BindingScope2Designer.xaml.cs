/*
 * Partial class whose constructor only builds its XAML-declared content through
 * InitializeComponent and adds no behavior of its own.
 */
using System.Activities.Presentation.Metadata;
using System.Windows;

namespace WelvaLix.MessageMediationActivityLibrary.Design
{
	/// <summary>
	/// Interaction logic for BindingScope2Designer.xaml
	/// </summary>

	public partial class BindingScope2Designer
	{
		public BindingScope2Designer()
		{
			InitializeComponent();
		}
	}
}
