using System;
using System.Windows.Forms;
using WelviDex;

namespace WelviDex.TreeLogic
{
    /// <summary>
    /// Библиотека для инициализации/загрузки/сохранения дерева
    /// </summary>
    public class TreeLib
    {
        public TreeData RootData;
        System.Windows.Forms.TreeView OPCTree;
        System.Windows.Forms.TreeView ProjectTree;

        /// <summary>
        /// Always returns 0 and writes nothing, so callers cannot use the result to tell whether a
        /// save happened.
        /// </summary>
        public int SaveTree()
        {
            return 0;
        }

        /// <summary>
        /// Инициализация RootData
        /// </summary>
        public void Init(ClProject CurProject)
        {
            // Replaces any previous root, so nodes tied to the old RootData are no longer
            // reachable from here.
            RootData = new TreeData(CurProject,1,1);
            RootData.TypeReq = 3;
            RootData.Name = "Устройства";
            RootData.Type = 1;

        }

        #region Статические методы
        /// <summary>
        /// Получить ссылку на node
        /// </summary>
        /// <param name="pNode">Родительский node</param>
        /// <param name="NodeIndex">Индекс в коллекции</param>
        /// <returns></returns>
        public static System.Windows.Forms.TreeNode GetNode(System.Windows.Forms.TreeNode pNode, int NodeIndex)
        {
            // Assumes Tag holds a TreeData; any other Tag type throws InvalidCastException here.
            TreeData pData = (TreeData)pNode.Tag;
            // NodeIndex indexes the data Items list, not pNode.Nodes, so the two must stay in the
            // same order.
            TreeData pNData = (TreeData)pData.Items[NodeIndex];
            return (pNData.pNode);
        }
        /// <summary>
        /// Получить ссылку на node
        /// </summary>
        /// <param name="pData">Родительский data</param>
        /// <param name="NodeIndex">Индекс в коллекции</param>
        /// <returns></returns>
        public static System.Windows.Forms.TreeNode GetNode(TreeData pData, int NodeIndex)
        {
            // Returns null when the child data was never tied to a tree node.
            TreeData pNData = (TreeData)pData.Items[NodeIndex];
            return (pNData.pNode);
        }
        /// <summary>
        /// Удалить node
        /// </summary>
        /// <param name="ParNode">Родительский node</param>
        /// <param name="NodeIndex">Индекс в коллекции</param>
        public static void RemoveNodeAt(System.Windows.Forms.TreeNode ParNode, int NodeIndex)
        {
            TreeData pData = (TreeData)ParNode.Tag;
                // Data is removed in every case, while the visual node is removed only when
                // TechType is 1, so for other types Items and Nodes indices can drift apart.
                pData.Items.RemoveAt(NodeIndex);
            if (pData.TechType == 1)
            {
                ParNode.Nodes.RemoveAt(NodeIndex);
            }
        }
        /// <summary>
        /// Добавить node
        /// </summary>
        /// <param name="ParNode">Родительский Node</param>
        /// <param name="AddNode">Вставляемый node</param>
        public static void AddNode(System.Windows.Forms.TreeNode ParNode, System.Windows.Forms.TreeNode AddNode)
        {
            TreeData pData = (TreeData)ParNode.Tag;
            // The new data item takes its name from the node text at the moment of adding; later
            // renames of the node are not carried over.
            TreeData pNData = pData.AddNewItem(AddNode.Text);
            // The back link is set before the visual add so GetNode works even when TechType is
            // not 1.
            pNData.pNode = AddNode;
            if (pData.TechType == 1)
            {
                ParNode.Nodes.Add(AddNode);
            }
        }
        /// <summary>
        /// Добавить node
        /// </summary>
        /// <param name="ParData">Родительский data</param>
        /// <param name="AddNode">Вставляемый node</param>
        public static void AddNodeinData(TreeData ParData, System.Windows.Forms.TreeNode AddNode)
        {
            // Only adds the visual node; no data item is created, so GetNodeCount does not count
            // it.
            if (ParData.TechType == 1)
            {
                // Throws if ParData has no linked pNode.
                ParData.pNode.Nodes.Add(AddNode);
            }
        }
        /// <summary>
        /// Возвращает кол-во элементов в ветви
        /// </summary>
        /// <param name="pNode"></param>
        /// <returns></returns>
        public static int GetNodeCount(System.Windows.Forms.TreeNode pNode)
        {
            TreeData pData = (TreeData)pNode.Tag;
            // Counts data items, which can differ from the visible node count when TechType is not
            // 1.
            return (pData.Items.Count);
        }
        #endregion

    }
}
