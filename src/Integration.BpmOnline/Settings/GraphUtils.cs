/*
 * Orders integration configs so that a config whose TargetSchema is referenced by another config's
 * lookup columns comes before the config that references it. SortConfigs builds a graph from the
 * non-local configs only, with an edge from each config to every other config matching a lookup
 * column's ReferenceSchema, and TopoSort runs a three-colour depth-first search over it. Configs
 * in or reaching a cycle follow the ordered ones by descending Priority, and local configs come
 * last, also by descending Priority.
 */
namespace Integration.BpmOnline.Settings {
	using System.Collections.Generic;
	using System.Linq;
	using Integration.Core;

	public static class GraphUtils {
		#region Inner Classes: Vertex<T>

		private class Vertex<T> {
			public T Value { get; set; }
			public List<Vertex<T>> Output { get; set; } = new List<Vertex<T>>();
			public int Priority { get; set; }
			public Color Color { get; set; }
		}

		#endregion

		#region Enums: Color

		private enum Color {
			White,
			Grey,
			Black
		}

		#endregion

		#region Methods : Private

		private static List<Vertex<T>> TopoSort<T>(List<Vertex<T>> graph) {
			var result = new List<Vertex<T>>();
			var stack = new Stack<Vertex<T>>();
			var cycled = new List<Vertex<T>>();
			foreach (var vertex in graph) {
				if (Dfs(vertex, stack)) {
					cycled.Add(vertex);
				}
			}

			foreach (var vertex in stack) {
				result.Add(vertex);
			}

			// The stack enumerates from the last push, so reversing gives push order. For A with a
			// lookup to B's schema, B is pushed and then A, they enumerate as A, B, and reversing
			// gives B, A. Independent configs keep the descending Priority order set by
			// CreateGraph.
			result.Reverse();

			var cycledSorted = cycled
				.OrderByDescending(e => e.Priority)
				.ToList();
			result.AddRange(cycledSorted);

			return result;
		}

		private static List<Vertex<IntegrationConfig>> CreateGraph(IList<IntegrationConfig> integrationConfigs) {
			var graph = new List<Vertex<IntegrationConfig>>();
			integrationConfigs = integrationConfigs
				.OrderByDescending(c => c.Priority)
				.ToList();
			foreach (var i in integrationConfigs) {
				graph.Add(new Vertex<IntegrationConfig> { Priority = i.Priority, Value = i });
			}

			AddEdges(graph);

			return graph;
		}

		private static void AddEdges(List<Vertex<IntegrationConfig>> graph) {
			foreach (var vertex in graph) {
				var mappings = vertex.Value.Mappings;
				foreach (var mapping in mappings) {
					var col = mapping.TargetColumn;
					if (col.Type != BaseType.Lookup) {
						continue;
					}

					var referenceSchema = col.ReferenceSchema;
					var vertices = graph
						.Where(v => v.Value.TargetSchema == referenceSchema)
						.Where(v => v != vertex)
						.ToList();
					foreach (var outgoing in vertices) {
						vertex.Output.Add(outgoing);
					}
				}
			}
		}

		/// <summary>
		/// Grey marks a vertex on the current path, so meeting it again means a cycle. A vertex
		/// that returns true stays grey and is never pushed, so TopoSort puts it, and any vertex
		/// whose search reaches it, into the cycled list. Every other vertex is pushed after all of
		/// its outputs.
		/// </summary>
		private static bool Dfs<T>(Vertex<T> vertex, Stack<Vertex<T>> stack) {
			if (vertex.Color == Color.Grey) {
				return true;
			}

			if (vertex.Color == Color.Black) {
				return false;
			}

			vertex.Color = Color.Grey;
			foreach (var outgoingVertex in vertex.Output) {
				if ((outgoingVertex == vertex) || !Dfs(outgoingVertex, stack)) {
					continue;
				}

				return true;
			}

			stack.Push(vertex);
			vertex.Color = Color.Black;
			return false;
		}

		#endregion

		#region Methods : Public

		public static IList<IntegrationConfig> SortConfigs(IList<IntegrationConfig> integrationConfigs) {
			var graph = CreateGraph(integrationConfigs.Where(c => !c.Source.IsLocal).ToList());
			var configs = TopoSort(graph);
			var result = new List<IntegrationConfig>();
			foreach (var config in configs) {
				result.Add(config.Value);
			}

			var localIntegrations = integrationConfigs.Where(c => c.Source.IsLocal)
				.OrderByDescending(c => c.Priority)
				.ToList();
			result.AddRange(localIntegrations);
			return result;
		}

		#endregion
	}
}
