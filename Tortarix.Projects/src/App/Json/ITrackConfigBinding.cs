/*
 * Declares a named, two-way mapping between a sequencer track config and a model object, exposing
 * the item and value types involved.
 */
using Tortarix.Sequencer.Model;
using Model;

namespace App.Json;

internal interface ITrackConfigBinding
{
	public string Name { get; }
	public System.Type ItemType { get; }
	public System.Type ValueType { get; }
	public ModelBase FromTrackConfig(ITrackConfig config);
	public ITrackConfig ToTrackConfig(ModelBase model);
}
