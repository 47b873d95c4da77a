/*
 * Records carrying user data: a read view with id, name, role and creation time, plus create and
 * update request bodies.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Identity;

namespace DbTools.Auth;
using Microsoft.AspNetCore.Identity;

public record UserDto(string Id, string UserName, string Role, DateTime CreatedAt);
public record CreateUserRequest(string UserName, string Password, string Role = "User");
public record UpdateUserRequest(string? Password = null, string? Role = null);
