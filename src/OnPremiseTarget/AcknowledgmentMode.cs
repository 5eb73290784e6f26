/*
 * The acknowledgment mode each relayed request carries in its AcknowledgmentMode property.
 */
namespace Thinktecture.Relay.OnPremiseConnector.OnPremiseTarget
{
  public enum AcknowledgmentMode
  {
    Default,
    Auto,
    Manual
  }
}
