// ChatHistory for JavaScript plugins. kernel.chatCompletionJson(chatHistoryJson, settings) reads its JSON as a
// Semantic Kernel ChatHistory: a list of messages {Role:{Label}, Items:[{$type:"TextContent", Text}]}.
class ChatHistory {
    constructor(systemMessage) {
        this.messages = [];
        if (systemMessage) this.addSystemMessage(systemMessage);
    }

    addMessage(role, text) {
        this.messages.push({ Role: { Label: role }, Items: [{ $type: "TextContent", Text: text }] });
        return this;
    }

    addSystemMessage(text) { return this.addMessage("system", text); }

    addUserMessage(text) { return this.addMessage("user", text); }

    addAssistantMessage(text) { return this.addMessage("assistant", text); }

    toJSON() { return this.messages; }

    toJson() { return JSON.stringify(this.messages); }
}
