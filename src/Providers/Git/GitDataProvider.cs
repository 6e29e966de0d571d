/*
 * Stores items of T as blob files in the tip tree of one git branch, each file named by the item's
 * Id and holding its serialized text. Every filter is reduced through
 * MemberEqualsToValueExpression to an Id-equals-value test, and any other filter throws
 * NotSupportedException. Writes start from a TreeDefinition copied from the tip and add or remove
 * entries. They then create a commit whose parent is the tip and move refs/heads/Branch onto it.
 * Reads deserialize the blob text and restore Id from the file name.
 */
using LibGit2Sharp;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Expressions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace NationalInstruments.Skyline.DataStore.Providers.Git
{
    /// <summary>
    /// Represents a data provider that stores data in a git repository.
    /// </summary>
    /// <typeparam name="T">Type of item to store.</typeparam>
    public class GitDataProvider<T> : IDataProvider<T> where T : IItem
    {
        /// <summary>
        /// Supplies the repository and the author name used in every commit signature.
        /// </summary>
        protected IGitDataContext Context { get; }
        protected string Branch { get; }
        private readonly ISerializer<T> _serializer;

        /// <summary>
        /// A null serializer falls back to JsonSerializer&lt;T&gt;. A null context or branch
        /// throws.
        /// </summary>
        public GitDataProvider(IGitDataContext context, string branch = "master", ISerializer<T> serializer = null)
        {
            Context = context ?? throw new System.ArgumentNullException(nameof(context));
            Branch = branch ?? throw new System.ArgumentNullException(nameof(branch));
            _serializer = serializer;
            if (_serializer == null)
            {
                _serializer = new JsonSerializer<T>();
            }
        }

        public long Count(Expression<System.Func<T, bool>> match)
        {
            if (match == null) throw new System.ArgumentNullException(nameof(match));

            // Throws InvalidOperationException when the branch does not exist or has no tip.
            var tree = Context.Repository.Branches[Branch]?.Tip?.Tree ?? throw new System.InvalidOperationException();

            // Builds p => ((IItem)p).Id on match's own parameter, so the filter's member must be
            // named Id. For example, p => p.Id == "a1" yields Value "a1".
            var rootProperty = Expression.Property(Expression.Convert(match.Parameters.First(), typeof(IItem)), typeof(IItem).GetMethod("get_Id"));
            var expression = MemberEqualsToValueExpression.FromLinqExpression(match, Expression.Lambda<System.Func<T, string>>(rootProperty, match.Parameters.First()));

            // Entries are matched by name only, so a subtree with that name is counted too.
            return tree.Count(item => item.Name == expression.Value);
        }

        public long CountAll()
        {
            var tree = Context.Repository.Branches[Branch]?.Tip?.Tree ?? throw new System.InvalidOperationException();

            // Subtree entries are not counted.
            return tree.Count(item => item.TargetType == TreeEntryTargetType.Blob);
        }

        public long Delete(Expression<System.Func<T, bool>> match)
        {
            if (match == null) throw new System.ArgumentNullException(nameof(match));

            var branch = Context.Repository.Branches[Branch] ?? throw new System.InvalidOperationException();
            var definition = TreeDefinition.From(branch.Tip.Tree);

            var rootProperty = Expression.Property(Expression.Convert(match.Parameters.First(), typeof(IItem)), typeof(IItem).GetMethod("get_Id"));
            var expression = MemberEqualsToValueExpression.FromLinqExpression(match, Expression.Lambda<System.Func<T, string>>(rootProperty, match.Parameters.First()));

            // When no entry carries the Id, the method returns 0 without creating a commit.
            if (!branch.Tip.Tree.Any(entry => entry.Name == expression.Value))
            {
                return 0;
            }

            definition.Remove(expression.Value);

            // This will delete the item from the git repository.
            var deleteTree = Context.Repository.ObjectDatabase.CreateTree(definition);
            var author = new Signature(Context.Author, DateTime.Now);
            var parent = Enumerable.Repeat(branch.Tip, 1);
            // The delete commit has an empty message and the current tip as its only parent.
            var deleteCommit = Context.Repository.ObjectDatabase.CreateCommit(author, author, string.Empty, deleteTree, parent, false);
            var deleteBranch = Context.Repository.Refs[$"refs/heads/{Branch}"];
            // Moving the branch ref is what makes the new tree current; the commit alone changes
            // nothing that is read.
            Context.Repository.Refs.UpdateTarget(deleteBranch, deleteCommit.Id);

            return 1;
        }

        public IEnumerable<T> Get(Expression<System.Func<T, bool>> match)
        {
            if (match == null) throw new System.ArgumentNullException(nameof(match));

            var branch = Context.Repository.Branches[Branch] ?? throw new System.InvalidOperationException();
            var treeEntries = branch.Tip.Tree;

            var rootProperty = Expression.Property(Expression.Convert(match.Parameters.First(), typeof(IItem)), typeof(IItem).GetMethod("get_Id"));
            var expression = MemberEqualsToValueExpression.FromLinqExpression(match, Expression.Lambda<System.Func<T, string>>(rootProperty, match.Parameters.First()));

            // Only a blob entry counts, so at most one item is returned.
            var treeEntry = treeEntries.Where(obj => obj.TargetType == TreeEntryTargetType.Blob && obj.Name == expression.Value).FirstOrDefault();
            if (treeEntry == null)
            {
                return Enumerable.Empty<T>();
            }

            // Id comes from the file name because the stored text need not contain it;
            // StringSerializer, for example, writes only Data.
            T result = _serializer.Deserialize(((Blob)treeEntry.Target).GetContentText());
            result.Id = treeEntry.Name;

            return Enumerable.Repeat(result, 1);
        }

        public IEnumerable<T> Get(Expression<System.Func<T, bool>> match, OrderByQuery<T> orderBy)
        {
            return Get(match);
        }

        public IEnumerable<T> Get(Expression<System.Func<T, bool>> match, PaginationQuery pagination)
        {
            return Get(match);
        }

        public IEnumerable<T> Get(Expression<System.Func<T, bool>> match, OrderByQuery<T> orderBy, PaginationQuery pagination)
        {
            return Get(match);
        }

        public IEnumerable<T> GetAll()
        {
            var branch = Context.Repository.Branches[Branch] ?? throw new System.InvalidOperationException();
            var treeEntries = branch.Tip.Tree.Where(item => item.TargetType == TreeEntryTargetType.Blob);

            // All blobs are deserialized into memory at once.
            List<T> result = new List<T>();
            foreach (var treeEntry in treeEntries)
            {
                T item = _serializer.Deserialize(((Blob)treeEntry.Target).GetContentText());
                // Id is restored from the file name, as in Get(match).
                item.Id = treeEntry.Name;
                result.Add(item);
            }
            return result;
        }

        public void Insert(T newItem)
        {
            if (newItem == null) throw new System.ArgumentNullException(nameof(newItem));
            // A single item goes through the batch path, so the duplicate and commit-message rules
            // apply to it too.
            Insert(new List<T> {newItem});
        }

        /// <summary>
        /// Each item is written as a UTF-8 blob. An item without an Id gets the blob's hex SHA as
        /// its Id, which is set on the caller's object. Its entry is a non-executable file named by
        /// that Id, and callers use the passed definition afterwards.
        /// </summary>
        private void AddBlobsToTreeDefinition(IEnumerable<T> newItems, TreeDefinition definition)
        {
            //add the new item
            foreach (var item in newItems)
            {
                var oid = Context.Repository.ObjectDatabase.Write<Blob>(System.Text.Encoding.UTF8.GetBytes(_serializer.Serialize(item)));
                if (string.IsNullOrEmpty(item.Id))
                {
                    item.Id = oid.Sha;
                }
                definition = definition.Add(item.Id, oid, Mode.NonExecutableFile);
            }
        }

        private void CreateBranchAndInsert(IEnumerable<T> newItems)
        {
            var definition = new TreeDefinition();
            // The definition starts empty, so the first commit holds only these items.
            AddBlobsToTreeDefinition(newItems, definition);

            //first commit
            var tree = Context.Repository.ObjectDatabase.CreateTree(definition);
            var signature = new Signature(Context.Author, DateTime.Now);
            var parents = Enumerable.Empty<Commit>();
            var message = GetCommitMessage(newItems);
            // The commit has no parents, because it is the root of the new branch.
            var commit = Context.Repository.ObjectDatabase.CreateCommit(signature, signature, message, tree, parents, false);
            
            Context.Repository.CreateBranch(Branch, commit);
        }

        public void Insert(IEnumerable<T> newItems)
        {
            // A null batch or any null item throws before anything is written.
            if (newItems == null || newItems.Any(item => item == null))
            {
                throw new System.ArgumentNullException(nameof(newItems));
            }

            // The branch is looked up by friendly name; when it is missing, the items go into its
            // first commit, and only an Id repeated within the batch is a duplicate.
            var branch = Context.Repository.Branches.Where(br => br.FriendlyName == Branch).FirstOrDefault();
            // Duplicates are decided before any blob is written.
            var alreadyExistingItems = GetAlreadyExistingItems(branch, newItems);

            //insert new items
            var nonExistingItems = newItems.Except(alreadyExistingItems).ToList();
            //create brach
            if (branch == null)
            {
                // With no branch, the branch is created even for an empty batch, and its first
                // commit then holds an empty tree.
                CreateBranchAndInsert(nonExistingItems);
            }
            else if (nonExistingItems.Any())
            {
                var definition = TreeDefinition.From(branch.Tip.Tree);
                AddBlobsToTreeDefinition(nonExistingItems, definition);
                // All new items of the batch land in one commit.
                Commit(branch, definition, GetCommitMessage(nonExistingItems));
            }

            //safe mode, throw exception in case of trying to update existing items.
            if (alreadyExistingItems.Any())
            {
                // This is thrown only after the non-duplicate items are committed. The exception
                // carries both lists, so callers can tell what was stored.
                throw new ProviderDuplicateKeyException<T>("Duplicated items", nonExistingItems, alreadyExistingItems);
            }
        }

        /// <summary>
        /// Items are distinct by reference here. With ids a, a, b and b already a blob on the
        /// branch, the result is the second a, then b. Except compares with T's Equals, so
        /// value-equal items collapse: for StringItem, equal Id and Data count as one.
        /// </summary>
        private IEnumerable<T> GetAlreadyExistingItems(Branch branch, IEnumerable<T> newItems)
        {
            // The first item of each Id is kept; items without an Id are all kept, as each later
            // receives its content hash as id.
            var ids = new HashSet<string>();
            var existingItems = newItems.Where(item => string.IsNullOrEmpty(item.Id) || ids.Add(item.Id)).ToList();

            // The tree is null when the branch is missing, and then only repeats within the batch
            // are flagged.
            var tree = branch?.Tip.Tree;
            var duplicateKeyErrorItems = new List<T>();
            // A later item repeating an Id of the batch is flagged, then the ids already present
            // in the tree.
            duplicateKeyErrorItems.AddRange(newItems.Except(existingItems));

            foreach (var item in existingItems)
            {
                // Only blob names are compared against item Ids.
                if (tree != null && (tree.Where(blob => blob.TargetType == TreeEntryTargetType.Blob && blob.Name == item.Id)).Any())
                {
                    duplicateKeyErrorItems.Add(item);
                }
            }

            return duplicateKeyErrorItems;
        }

        private string GetCommitMessage(IEnumerable<T> items)
        {
            // An empty batch gives a null message, which becomes the empty string.
            var firstCommitMessage = items.FirstOrDefault()?.CommitMessage;
            // Messages "x", "x" and null fail, because each must equal the first one.
            if (!items.All(item => (item?.CommitMessage) == firstCommitMessage))
            {
                throw new System.ArgumentException("The commit message has to be identical for all items");
            }

            return firstCommitMessage ?? string.Empty;
        }

        public long Replace(Expression<System.Func<T, bool>> match, T newItem)
        {
            if (match == null) throw new System.ArgumentNullException(nameof(match));
            if (newItem == null) throw new System.ArgumentNullException(nameof(newItem));

            var tree = Context.Repository.Branches[Branch]?.Tip?.Tree ?? throw new System.InvalidOperationException();

            var rootProperty = Expression.Property(Expression.Convert(match.Parameters.First(), typeof(IItem)), typeof(IItem).GetMethod("get_Id"));
            var expression = MemberEqualsToValueExpression.FromLinqExpression(match, Expression.Lambda<System.Func<T, string>>(rootProperty, match.Parameters.First()));

            // Only a blob entry whose name equals the filter's Id value is replaced.
            var treeEntries = tree.Where(obj => obj.TargetType == TreeEntryTargetType.Blob && obj.Name == expression.Value);
            var treeEntry = treeEntries.FirstOrDefault();
            if (treeEntry == null)
            {
                return 0;
            }

            var branch = Context.Repository.Branches[Branch] ?? throw new System.InvalidOperationException();
            var definition = TreeDefinition.From(branch.Tip.Tree);

            //delete the old item
            definition.Remove(treeEntry.Name);

            //insert the new item, under the id it replaces
            newItem.Id = treeEntry.Name;
            var items = Enumerable.Repeat(newItem, 1);
            // Id is already set here, so the entry keeps its old name rather than taking the new
            // content's SHA.
            AddBlobsToTreeDefinition(items, definition);
            var message = GetCommitMessage(items);

            // The removal and the re-add are written in a single commit.
            Commit(branch, definition, message);

            return 1;
        }

        public long Update(Expression<System.Func<T, bool>> match, Changes<T> changes)
        {
            // Loading goes through Get, so the same Id-only filter rule applies, and a missing
            // item returns 0.
            var item = Get(match).FirstOrDefault();
            if (item == null)
            {
                return 0;
            }

            foreach (var change in changes)
            {
                // Value-type members come boxed in a Convert node, as Changes.Add builds them.
                var body = change.PropertyExpression.Body;
                // PropertyExpression's body is either the member access itself or a Convert node
                // wrapping it, and the member must be a property.
                var member = (MemberExpression)(body is UnaryExpression convert ? convert.Operand : body);
                ((PropertyInfo)member.Member).SetValue(item, change.Value);
            }

            // The changed item is written back through Replace, so the result is 1 or 0.
            return Replace(match, item);
        }

        /// <summary>
        /// Queries run in memory over every deserialized item.
        /// </summary>
        public IQueryable AsQueryable() => GetAll().AsQueryable();

        // Helper method to commit changes
        private void Commit(Branch branch, TreeDefinition definition, string commitMessage)
        {
            // Shared by Insert and Replace: builds the tree, commits on top of the current tip,
            // then moves the branch ref.
            var tree = Context.Repository.ObjectDatabase.CreateTree(definition);

            var author = new Signature(Context.Author, DateTime.Now);
            var parent = Enumerable.Repeat(branch.Tip, 1);
            var commit = Context.Repository.ObjectDatabase.CreateCommit(author, author, commitMessage, tree, parent, false);

            var newBranch = Context.Repository.Refs[$"refs/heads/{Branch}"];
            Context.Repository.Refs.UpdateTarget(newBranch, commit.Id);
        }
    }
}
