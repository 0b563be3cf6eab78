namespace SqlSage.Contracts
{
    /// <summary>
    /// Describes a tool to the model: name, human description, and JSON schema for its inputs.
    /// </summary>
    public sealed class ToolDefinition
    {
        public string Name { get; }
        public string Description { get; }
        /// <summary>
        /// A raw JSON schema string for the object the model sends back as JsonInput.
        /// </summary>
        public string JsonSchema { get; }

        public ToolDefinition(string name, string description, string jsonSchema)
        {
            Name = name;
            Description = description;
            JsonSchema = jsonSchema;
        }
    }
}
