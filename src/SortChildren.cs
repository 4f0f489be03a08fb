/*
 * Reorders this object's children alphabetically by name and logs each name in the new order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class SortChildren : MonoBehaviour {

	public void SortChildrenClicked()
	{
		var children = new List<KeyValuePair<string, Transform>>();
		foreach (Transform child in transform)
		{
			children.Add(new KeyValuePair<string, Transform>(child.name, child));
		}

		// Ordinal comparison orders by character code, so uppercase names come before lowercase;
		// moving each child to last in sorted order leaves them sorted.
		children.Sort((p1, p2) => string.Compare(p1.Key, p2.Key, StringComparison.Ordinal));

		foreach (var child in children)
		{
			print(child.Key);
			child.Value.SetAsLastSibling();
		}
	}
}
