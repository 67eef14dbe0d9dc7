/*
 * Maps WorkspaceUserInvitation to the workspace_user_invitations table with Entity Framework Core:
 * length limits and required flags, a required link to a workspace, an optional invitee user, a
 * required inviter user and an index on the invitation code.
 */
using Microsoft.EntityFrameworkCore;
using NorsaTia.Entities;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using NorsaTia.Infrastructure.Identity;

namespace NorsaTia.Data.EntityTypeConfigurations;

public class WorkspaceUserInvitationConfiguration : IEntityTypeConfiguration<WorkspaceUserInvitation>
{
    public void Configure(EntityTypeBuilder<WorkspaceUserInvitation> builder)
    {
        builder.HasKey(x => x.Id);

        builder.Property(x => x.Id).ValueGeneratedOnAdd();
        builder.Property(x => x.Code).HasMaxLength(256).IsRequired();
        builder.Property(x => x.Name).HasMaxLength(128).IsRequired();
        builder.Property(x => x.Email).HasMaxLength(256).IsRequired();
        builder.Property(x => x.Status).IsRequired();
        builder.Property(x => x.CreatedOn).IsRequired();

        builder.Property(x => x.WorkspaceId)
            .HasMaxLength(64)
            .IsRequired()
            .HasColumnName("workspace_id");

        // UserId is the only foreign key left optional, which the SetNull delete rule below relies
        // on.
        builder.Property(x => x.UserId)
            .HasMaxLength(64);
        
        builder.Property(x => x.InviterId)
            .HasMaxLength(64)
            .IsRequired();

        builder.HasOne<Workspace>()
            .WithMany()
            .HasForeignKey(x => x.WorkspaceId);

        // Deleting the invited user clears UserId instead of deleting the invitation.
        builder.HasOne<ApplicationUser>()
            .WithMany()
            .HasForeignKey(x => x.UserId)
            .OnDelete(DeleteBehavior.SetNull);
        
        builder.HasOne<ApplicationUser>()
            .WithMany()
            .HasForeignKey(x => x.InviterId);

        // A hash index serves equality lookups on Code but not ordered or range scans.
        builder.HasIndex(x => x.Code)
            .HasMethod("hash");

        builder.ToTable("workspace_user_invitations");
    }
}
