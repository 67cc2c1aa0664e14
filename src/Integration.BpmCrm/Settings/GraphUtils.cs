/*
 * Orders integration configs so that remote-source configs come first, with each config placed
 * after the configs whose target schema it references. Local-source configs follow, ordered by
 * priority. CreateGraph makes one vertex per remote config, visited from highest to lowest
 * priority. AddEdges links a config to every other config whose target schema one of its Guid
 * target columns references. TopoSort runs a depth-first search: vertices it finishes go into a
 * stack in post-order, and vertices caught in a cycle are collected separately and appended at the
 * end by descending priority. The Color of each vertex is state shared by Dfs and TopoSort, so a
 * graph can be sorted only once.
 */
using System.Collections.Generic;
using System.Linq;
using Integration.Core;

namespace Integration.BpmCrm.Settings
{
	public static class GraphUtils
	{
		#region Class: Vertex
		private class Vertex<T>
		{
			#region Properties: Public

			public T Value { get; set; }

			/// <summary>
			/// Outgoing edges point to the configs this vertex depends on.
			/// </summary>
			public List<Vertex<T>> Output { get; set; } = new List<Vertex<T>>();

			public int Priority { get; set; }

			public Color Color { get; set; }

			#endregion
		}

		#endregion

		#region Enum: Color

		/// <summary>
		/// White means not visited yet, Grey means on the current search path or left there by a
		/// cycle, and Black means finished and already pushed.
		/// </summary>
		private enum Color
		{
			White,
			Grey,
			Black
		}

		#endregion

		#region Methods: Private

		private static List<Vertex<T>> TopoSort<T>(List<Vertex<T>> graph)
		{
			var result = new List<Vertex<T>>();
			var stack = new Stack<Vertex<T>>();
			var cycledVertexes = new List<Vertex<T>>();

			foreach (var vertex in graph)
			{
				if (Dfs(vertex, stack))
				{
					cycledVertexes.Add(vertex);
				}
			}

			// Stack enumeration runs from the last pushed vertex to the first. Reversing that
			// gives post-order, with dependencies before their dependents. Example: A references
			// B, so Dfs(A) pushes B and then A; the stack yields A, B, and the result is B, A.
			foreach (var vertex in stack)
			{
				result.Add(vertex);
			}

			result.Reverse();

			// These vertices were never pushed, so they appear only here, ordered by descending
			// priority.
			var cycledResult = cycledVertexes.OrderByDescending(e => e.Priority).ToList();
			result.AddRange(cycledResult);

			return result;
		}

		/// <summary>
		/// Returns true when it meets a Grey vertex, that is, a cycle. The true value then returns
		/// up the whole path without pushing or blackening, so each vertex on that path stays Grey.
		/// Each one later returns true from its own top-level call and joins the cycled list
		/// exactly once.
		/// </summary>
		private static bool Dfs<T>(Vertex<T> vertex, Stack<Vertex<T>> stack)
		{
			if (vertex.Color == Color.Grey)
			{
				return true;
			}

			if (vertex.Color == Color.Black)
			{
				return false;
			}

			vertex.Color = Color.Grey;

			foreach (var outVert in vertex.Output)
			{
				// Self-edges are ignored so a config that references its own target schema does
				// not count as a cycle.
				if (outVert == vertex)
				{
					continue;
				}

				if (Dfs(outVert, stack))
				{
					return true;
				}
			}

			stack.Push(vertex);
			vertex.Color = Color.Black;

			return false;
		}

		private static void AddEdges(List<Vertex<IntegrationConfig>> graph)
		{
			foreach (var vertex in graph)
			{
				var config = vertex.Value;

				foreach (var mapping in config.Mappings)
				{
					var column = mapping.TargetColumn;

					// Only Guid columns can be lookups, so other mapped columns add no edges.
					if (column.Type != BaseType.Guid)
					{
						continue;
					}

					var targetTable = column.ReferenceSchema;

					// Schemas are compared by reference, not by name. If several mappings point to
					// the same schema, duplicate edges can be added; they are harmless because a
					// Black vertex returns at once.
					var refs = graph.Where(v => v.Value.TargetSchema == targetTable && v != vertex)
						.ToList();

					foreach (var reference in refs)
					{
						vertex.Output.Add(reference);
					}
				}
			}
		}

		private static List<Vertex<IntegrationConfig>> CreateGraph(IList<IntegrationConfig> integrationConfigs)
		{
			var graph = new List<Vertex<IntegrationConfig>>();

			// Sorting by descending priority sets the DFS start order and so breaks ties between
			// independent configs.
			integrationConfigs = integrationConfigs.OrderByDescending(c => c.Priority).ToList();

			foreach (var config in integrationConfigs)
			{
				graph.Add(new Vertex<IntegrationConfig> { Priority = config.Priority, Value = config });
			}

			AddEdges(graph);

			return graph;
		}

		#endregion

		#region Methods: Public

		public static IList<IntegrationConfig> SortConfigs(IList<IntegrationConfig> integrationConfigs)
		{
			// Only remote-source configs are ordered by reference; local-source ones are appended
			// afterwards by priority alone.
			var remoteConfigs = integrationConfigs.Where(c => !c.Source.IsLocal).ToList();

			var graph = CreateGraph(remoteConfigs);

			var result = TopoSort(graph);

			var sorted = new List<IntegrationConfig>();

			foreach (var r in result)
			{
				sorted.Add(r.Value);
			}

			var localSorted = integrationConfigs
				.Where(c => c.Source.IsLocal)
				.OrderByDescending(c => c.Priority)
				.ToList();

			sorted.AddRange(localSorted);

			return sorted;
		}

		#endregion
	}
}
