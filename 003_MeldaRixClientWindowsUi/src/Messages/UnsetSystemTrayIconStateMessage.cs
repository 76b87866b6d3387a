/*
 * A message that carries, in a readonly field, one icon state to unset.
 */
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.Messages
{
	public class UnsetSystemTrayIconStateMessage
	{
		public readonly SFIconState IconState;

		public UnsetSystemTrayIconStateMessage(SFIconState iconState)
		{
			IconState = iconState;
		}
	}
}
