/*
 * Declares a void callback signature that receives the ConnectionBase passed as its source.
 */
namespace CyleNia.ZenbeLio {
	public delegate void Disconnected(ConnectionBase source);
}
