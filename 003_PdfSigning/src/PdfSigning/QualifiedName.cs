/*
 * Holds a name as a path with an optional scope and base path, keeping FullName as "scope:path"
 * when the scope is non-empty or as the bare path otherwise; BuildPath and Matches offer further
 * forms to compare against.
 */
using System;

namespace PdfSigning
{
	internal class QualifiedName
	{
		public string Path;
		public string Scope;
		public string BasePath;
		public string FullName;

		public QualifiedName()
		{
			this.Path = "";
			this.Scope = "";
			this.BasePath = "";
			this.FullName = "";
		}

		public QualifiedName(string path)
		{
			this.Path = path;
			this.Scope = "";
			this.BasePath = "";
			this.FullName = path;
		}

		public QualifiedName(string scope, string path, string basePath)
		{
			this.Path = path;
			this.BasePath = basePath;
			this.SetScope(scope);
		}

		/// <summary>
		/// Takes FullName as given, so it need not agree with scope and path.
		/// </summary>
		public QualifiedName(string scope, string path, string basePath, string fullName)
		{
			this.Path = path;
			this.Scope = scope;
			this.BasePath = basePath;
			this.FullName = fullName;
		}

		public QualifiedName(QualifiedName other)
		{
			this.Path = other.Path;
			this.Scope = other.Scope;
			this.BasePath = other.BasePath;
			this.FullName = other.FullName;
		}

		/// <summary>
		/// Joins BasePath and Path with one "/": base "a" and path "b" give "a/b", base "a/" gives
		/// "a/b", and an empty base gives "b".
		/// </summary>
		public string BuildPath()
		{
			string text = this.Path;
			if (this.BasePath.Length > 0 &&
				!this.BasePath.EndsWith("/", StringComparison.Ordinal))
				text = "/" + text;
			text = this.BasePath + text;
			return text;
		}

		public void SetScope(string scope)
		{
			this.Scope = scope;
			if (this.Scope.Length > 0)
				this.FullName = this.Scope + ":" + this.Path;
			else
				this.FullName = this.Path;
		}

		public void SetPath(string path)
		{
			this.Path = path;
			this.SetScope(this.Scope);
		}

		public bool Matches(string name)
		{
			return StringUtil._H5A(this.FullName, name) ||
				StringUtil._H5A(this.Path, name) ||
				StringUtil._H5A(name, this.BuildPath());
		}
	}
}
