/*
 * Decides whether two XML trees match when sibling order is ignored, except that children of an
 * ORDER node must list their CODE attributes in the same sequence. Each pair of nodes is compared
 * by trimmed name, value, attribute set and child count. Every child of the first node is then
 * paired with an equal child of the second.
 */
using System.Xml;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Compares XML documents while ignoring the order of child nodes.
    /// Matched child nodes are removed from both documents during comparison.
    /// </summary>
    public class XMLComparer
    {
        /// <summary>
        /// Compares only the trees under each document's FirstChild.
        /// </summary>
        public static bool AreEqualNoOrder(XmlDocument docA, XmlDocument docB)
        {
            return NodesAreEqualNoOrder(docA.FirstChild, docB.FirstChild);
        }

        public static bool NodesAreEqualNoOrder(XmlNode nodeA, XmlNode nodeB)
        {
            string nameA = nodeA.Name;
            string nameB = nodeB.Name;
            if (nameA == null || nameB == null)
            {
                if (nameA != null || nameB != null)
                    return false;
            }
            else if (!nameA.Trim().Equals(nameB.Trim()))
            {
                return false;
            }

            if (nodeA.Value != nodeB.Value)
                return false;

            XmlAttributeCollection attributesA = nodeA.Attributes;
            XmlAttributeCollection attributesB = nodeB.Attributes;
            // Two nodes without attribute collections count as equal here; if only one is missing,
            // the nodes are unequal.
            if (attributesA == null || attributesB == null)
            {
                if (attributesA != null || attributesB != null)
                    return false;
            }
            else
            {
                // Equal counts plus every attribute of A found in B with the same value means the
                // two sets match regardless of order.
                if (attributesA.Count != attributesB.Count)
                    return false;
                for (int i = 0; i < attributesA.Count; i++)
                {
                    string attributeName = attributesA[i].Name;
                    if (attributesB[attributeName] == null)
                        return false;
                    if (attributesB[attributeName].Value != attributesA[attributeName].Value)
                        return false;
                }
            }

            XmlNodeList childrenA = nodeA.ChildNodes;
            XmlNodeList childrenB = nodeB.ChildNodes;
            if (childrenA.Count != childrenB.Count)
                return false;

            // Orders must list their codes in the same sequence.
            if (nodeA.Name == "ORDER")
            {
                // Each child of an ORDER node must have a CODE attribute; a missing one makes the
                // lookup null and throws.
                for (int i = 0; i < childrenB.Count; i++)
                {
                    string codeA = childrenA[i].Attributes["CODE"].Value;
                    string codeB = childrenB[i].Attributes["CODE"].Value;
                    if (codeA != codeB)
                        return false;
                }
            }

            // Greedy pairing: A's first remaining child is matched with the first equal child in
            // B, then both are removed. For A children [x, y] and B children [y, x], x matches B's
            // second child, y then matches the only one left, and the method returns true.
            while (childrenA.Count > 0)
            {
                bool found = false;
                for (int i = 0; i < childrenB.Count; i++)
                {
                    // The recursive call works on copies, so a rejected candidate leaves both
                    // trees intact; a matching pair is removed below.
                    if (NodesAreEqualNoOrder(childrenA[0].CloneNode(true), childrenB[i].CloneNode(true)))
                    {
                        found = true;
                        childrenA[0].ParentNode.RemoveChild(childrenA[0]);
                        childrenB[i].ParentNode.RemoveChild(childrenB[i]);
                        break;
                    }
                }
                // A child of A with no equal in B ends the comparison, and pairs already matched
                // stay removed.
                if (!found)
                    return false;
            }
            return true;
        }
    }
}
