/*
 * Turns a flat set of wParentChildren items into a depth-first list with parent, children and
 * depth filled in. calc first clears old links through reset, then links each item to the first
 * item it reports as its parent. It then walks the roots recursively, sorting the roots and each
 * child list when sort is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace norveRio
{
    public class wParentChildrenStatic
    {
        // Cálculos
        public static List<T> calc<T>(IEnumerable<T> items, bool sort = true) where T : wParentChildren
        {
            // Resetar informações
            reset(items);

            // Obter as informações de Parent/Children
            var rootItems = new List<T>();

            foreach (var item in items)
            {
                // Each item is tested against every item, and only the first matching parent is
                // kept; an item with no match becomes a root.
                foreach (var parent in items)
                {
                    if (item.isParent(parent))
                    {
                        item.setParent(parent);
                        parent.addChild(item);
                        break;
                    }
                }

                if (item.getParent() == null) // Não encontrado
                {
                    rootItems.Add(item); // Root
                }
            }

            // Criar a lista e as informações de: Root/Parent/Children e Depth
            var flattenItems = new List<T>();
            Action<IEnumerable<T>, int>? addItems = null;

            // A pre-order walk: roots A and D, with B under A and C under B, give A(0), B(1),
            // C(2), D(0). Items whose parent chain never reaches a root are not in the result.
            addItems = (levelItems, depth) =>
            {
                foreach (var item in levelItems)
                {
                    flattenItems.Add(item);
                    item.setDepth(depth);

                    var itemChildren = item.getChildren();

                    if (itemChildren != null &&
                        itemChildren.Count != 0
                    )
                    {
                        if (sort)
                        {
                            // Sort uses the items' default comparison, so the type must be
                            // comparable whenever sort is true.
                            itemChildren.Sort();
                        }

                        addItems(itemChildren.Cast<T>(),
                            depth + 1
                        );
                    }
                }
            };

            if (sort)
            {
                rootItems.Sort();
            }

            addItems(rootItems,
                0
            );

            // Retornar a lista
            return flattenItems;
        }

        /// <summary>
        /// Clearing children, depth and parent first lets calc run again on the same items without
        /// stale or duplicate links.
        /// </summary>
        public static void reset<T>(IEnumerable<T> items) where T : wParentChildren
        {
            foreach (var item in items)
            {
                // Informações
                item.clearChildren();
                item.setDepth(0);
                item.setParent(null);
            }
        }
    }
}
