/*
 * Tracks nested scopes of namespace declarations, creating a scope's list only at its first
 * declaration; Push just counts pending scopes, Add2 turns them into entries, Pop undoes one, and
 * Find searches innermost first.
 */
using System;
using System.Collections.Generic;

namespace PdfSigning
{
	internal class ScopeStack
	{
		private IList<NamespaceDeclaration> currentList;
		private int pendingPushes;
		private IList<IList<NamespaceDeclaration>> scopes = new List<IList<NamespaceDeclaration>>();

		public IList<NamespaceDeclaration> CurrentList()
		{
			return this.currentList;
		}

		public void Clear3()
		{
			this.scopes.Clear();
			this.currentList = null;
			this.pendingPushes = 0;
		}

		public void Add2(NamespaceDeclaration declaration)
		{
			if (this.currentList == null)
			{
				if (this.pendingPushes > 0)
				{
					// All but the last pending push become null placeholders and the last holds
					// the new list: two pushes then one add give [null, list].
					for (int i = 0; i < this.pendingPushes - 1; i++)
						this.scopes.Add(null);
					this.pendingPushes = 0;
				}
				else if (this.scopes.Count > 0 && this.scopes[this.scopes.Count - 1] == null)
					this.scopes.RemoveAt(this.scopes.Count - 1);
				this.currentList = new List<NamespaceDeclaration>();
				this.scopes.Add(this.currentList);
			}
			this.currentList.Add(declaration);
		}

		public void Push()
		{
			this.currentList = null;
			this.pendingPushes++;
		}

		public void Pop()
		{
			bool flag = false;
			if (this.pendingPushes > 0)
			{
				this.pendingPushes--;
				// Pending pushes own no entry in scopes, so popping one removes nothing.
				if (this.pendingPushes != 0)
					return;
				flag = true;
			}
			int num = this.scopes.Count;
			if (!flag && num > 0)
			{
				num--;
				this.scopes.RemoveAt(num);
			}
			this.currentList = num > 0 ? this.scopes[num - 1] : null;
		}

		public NamespaceDeclaration Find(string prefix)
		{
			IList<NamespaceDeclaration> list;
			if (prefix == null)
				prefix = "";
			for (int i = this.scopes.Count - 1; i >= 0; i--)
			{
				list = this.scopes[i];
				if (list != null)
				{
					for (int j = 0; j < list.Count; j++)
					{
						NamespaceDeclaration declaration = list[j];
						if (prefix.Equals(declaration.GetPrefix()))
							return declaration;
					}
				}
			}
			return null;
		}
	}
}
