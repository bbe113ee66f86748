/*
 * Holds the acknowledgement flag bound from the form posted to Acknowledge.
 */
using System.Web;

namespace Cyrebex.Feydra.UI.Areas.Feydra.Models.FyEula
{
	public class AcknowledgeEulaModel
	{
		public bool EulaAcknowledged { get; set; }
	}
}
