using System;
using System.Security;
using System.Xml;

namespace Teldevel.Public.AutoUpdate
{
	/// <summary>
	/// Xml文件操作类
	/// </summary>
	public class XmlFiles : XmlDocument
	{
		private string _xmlFileName;        //xml文件名
		public string XmlFileName // XML属性
		{
			get {return _xmlFileName; }
			set { _xmlFileName = value; }
		}
		
		/// <summary>
		/// 通过文件名构造一个XmlFile 类
		/// </summary>
		/// <param name="xmlFile">Xml文件名</param>
		public XmlFiles(string xmlFile)
		{
			XmlFileName = xmlFile;
			try{
			    this.Load(xmlFile);
			}catch{
				// Any load failure becomes this one message, and the original exception is
				// dropped.
				throw new Exception("更新文件破损！");
			}
			
		}

		/// <summary>
		/// 查找指定XPath节点
		/// </summary>
		/// <param name="xPath">xPath表达式</param>
		/// <returns>节点</returns>
		public XmlNode FindNode(string xPath)
		{
			return this.SelectSingleNode(xPath);
		}

		/// <summary>
		/// 返回单点的值
		/// </summary>
		/// <param name="xPath">xPath表达式</param>
    	/// <returns>值</returns>
    	public string GetNodeValue(string xPath)
		{
		    // Throws if the XPath matches no node. AutoUpdateChecked relies on this to stop
		    // probing URLs.
		    return this.SelectSingleNode(xPath).InnerText;
		}
		
		/// <summary>
		/// 返回子节点列表
		/// </summary>
		/// <param name="xPath">Xpath表达式</param>
		/// <returns></returns>
		public XmlNodeList GetNodeList(string xPath)
		{
			// Returns every child node, and callers read the Name and Ver attributes from each
			// one.
			return this.SelectSingleNode(xPath).ChildNodes;
		}
      
	}
}
