/*
 * Declares a named, two-way mapping between a sequencer track pattern and a model node, exposing
 * the model and value types it handles.
 */
using Tortarix.Sequencer.Model;
using Model;

namespace App.Json;

internal interface ITrackPatternBinding
{
	public string Name { get; }
	public System.Type ModelType { get; }
	public System.Type ValueType { get; }
	public Node FromTrackPattern(ITrackPattern pattern);
	public ITrackPattern ToTrackPattern(Node node);
}
