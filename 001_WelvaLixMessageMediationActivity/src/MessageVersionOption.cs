namespace WelvaLix.MessageMediationActivityLibrary
{
	/// <summary>The SOAP and WS-Addressing versions that a created message can take.</summary>
	public enum MessageVersionOption
	{
		Default,
		None,
		Soap11,
		Soap12,
		Soap11WSAddressing10,
		Soap12WSAddressing10,
		Soap11WSAddressingAugust2004,
		Soap12WSAddressingAugust2004
	}
}
