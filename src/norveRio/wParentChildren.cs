/*
 * Declares a contract for objects linked in a tree, each with one parent and a list of children of
 * the same interface type.
 */
using System.Collections.Generic;

namespace norveRio;



public interface wParentChildren
{
    void addChild(wParentChildren child);
    void clearChildren();
    List<wParentChildren> getChildren();
    wParentChildren getParent();
    bool isParent(wParentChildren parent);
    void setDepth(int depth);
    void setParent(wParentChildren parent);
}
