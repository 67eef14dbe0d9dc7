/*
 * Builds a new chat conversation from the request, chooses its system message and stores it
 * through the repository. Preview and Smart requests with a non-blank prompt in their own settings
 * use that prompt. Every other case loads the app and uses the app's prompt, or a fixed assistant
 * message when the app has none. When request data is supplied, the chosen prompt is compiled as a
 * Handlebars template and rendered with that data.
 */
using NorsaTia.Repositories;
using NorsaTia.Entities;
using NorsaTia.Infrastructure;
using NorsaTia.Infrastructure.Exceptions;
using NorsaTia.Infrastructure.Extensions;
using NorsaTia.Services;
using MediatR;
using Microsoft.Extensions.Localization;
using NorsaTia.Templates.Chat.Entities;
using HandlebarsDotNet;

namespace NorsaTia.Templates.Chat.Commands;

public class CreateConversationCommandHandler : IRequestHandler<CreateConversationCommand,ChatConversation>
{
    private IRepository _repo;
    private IDateTime _time;
    private IStringLocalizer _t;
    public CreateConversationCommandHandler(IRepository repo, IDateTime time, IStringLocalizer t)
    {
        _repo = repo;
        _time = time;
        _t = t;
    }

    public async Task<ChatConversation> Handle(CreateConversationCommand request, CancellationToken cancellationToken)
    {
        // Every field is copied straight from the request. SystemMessage, and for the Chat scene
        // the upload flag, are set below.
        var conversation = new ChatConversation
        {
            Id = ObjectId.NewId(),
            AppId = request.AppId,
            WorkspaceId = request.CurrentWorkspaceId,
            Title = request.Title,
            Description = request.Description,
            Settings = request.Settings,
            ContextSettings = request.ContextSettings,
            Scene = request.Scene,
            CreatedBy = request.CurrentUserId,
            EnableUploadImage = request.EnableUploadImage,
            PluginSettings = request.PluginSettings,
            ExternalUserId = request.CurrentExternalUserId,
            ThirdPartyAppName = request.CurrentThirdPartyAppName,
            CreatedOn = _time.Now
        };

        // Handlebars.Configuration is the library's global static configuration, so turning off
        // escaping here also affects all later compilations in the process.
        Handlebars.Configuration.NoEscape = true;

        // A Preview or Smart request with null Settings or a blank prompt does not fail here; it
        // drops to the app lookup below.
        if (request.Scene is ConversationScene.Preview or ConversationScene.Smart && conversation.Settings is not null && conversation.Settings.Prompt.IsNotNullAndWhiteSpace())
        {
            if (request.Data != null){
                var template = Handlebars.Compile(conversation.Settings.Prompt);
                conversation.SystemMessage = template(request.Data);
            }
            else
                conversation.SystemMessage = conversation.Settings.Prompt;
        }
        else
        {
            //get app
            var app = await _repo.GetAsync<AppInfo>(request.AppId);
            // The app is needed only on this path, so a missing app throws only here.
            if (app is null)
                throw new PreconditionException(_t["app not found"]);

            // For the Chat scene, the app's image-upload flag replaces the value taken from the
            // request.
            if (request.Scene == ConversationScene.Chat)
                conversation.EnableUploadImage = app.EnableUploadImage;

            // init
            if (app.Settings is not null && app.Settings.Prompt.IsNotNullAndWhiteSpace())
            {
                Handlebars.Configuration.NoEscape = true;

                if (request.Data != null){
                    var template = Handlebars.Compile(app.Settings.Prompt);
                    conversation.SystemMessage = template(request.Data);
                }
                else
                    conversation.SystemMessage = app.Settings.Prompt;
            }
            else    
                conversation.SystemMessage = "You are an AI assistant that helps people find information.";
        }


        await _repo.InsertAsync(conversation);

        return conversation;
    }
}
