/*
 * Distinguishes the primary configured server from the secondary one.
 */
namespace BriteNor.BCOP.Communication;

public enum ConfiguredServerType {
	Primary,
	Secondary
}
