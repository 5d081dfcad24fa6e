/*
 * Wraps one MySQL connection, opened in the constructor from the constant settings, for the
 * account and coin queries the server makes. Every public query first calls CheckConnection, which
 * replaces the connection when it is unusable, and then runs a parameterized command. Methods that
 * return a user load the result into a DataTable and build a PcgUser from its first row, or return
 * null when there are no rows. Database errors are not caught here and reach the caller.
 */
using UnityEngine;
using System;
using MySqlConnector;
using System.Data;
using PcgPacket;


public class SqlManager
{
    const string Server = "localhost";
    const int Port = 3306;
    const string Database = "pcg";
    const string Id = "pcg";
    const string Pw = "<DB_PASSWORD>";

    const string ConnectionStr = "Server={0};Port={1};Database={2};Uid={3};Pwd={4}";


    const string StrCheckDulication = "SELECT count(*) FROM pcg.{0} WHERE {1} = @pram1;";
    const string StrSignUp = "INSERT INTO pcg.user(name, nickname, password, gold_amount) VALUES(@name, @nickname, @password, @gold_amount)";
    const string StrSignIn = "SELECT * FROM pcg.user WHERE name = @name and password = @password;";
    const string StrGetUserInfo = "SELECT * FROM pcg.user WHERE id = @id;";
    /// <summary>
    /// Both stored procedures are read as returning the updated user row.
    /// </summary>
    const string StrAddCoins = "call pcg.add_coins(@id, @amount);";
    const string StrSetDefault = "call pcg.set_default(@id, @amount);";

    MySqlConnection mysql;

    /// <summary>
    /// Opening here means constructing SqlManager fails outright when the database cannot be
    /// reached.
    /// </summary>
    public SqlManager()
    {
        var Connect = string.Format(ConnectionStr, Server, Port, Database, Id, Pw);

        mysql = new MySqlConnection(Connect);
        mysql.Open();
    }

    /// <summary>
    /// Pings first; a closed or broken state, or a Ping that throws, leads to a new connection
    /// being opened. If that reopen fails, the exception reaches the caller of the query method.
    /// </summary>
    public void CheckConnection()
    {
        try
        {
            mysql.Ping();
            if (mysql.State == ConnectionState.Closed || mysql.State == ConnectionState.Broken)
            {
                Debug.Log("mysql reconnect");
                var Connect = string.Format(ConnectionStr, Server, Port, Database, Id, Pw);
                mysql = new MySqlConnection(Connect);
                mysql.Open();
            }
        }
        catch (Exception)
        {
            Debug.Log("mysql reconnect");
            var Connect = string.Format(ConnectionStr, Server, Port, Database, Id, Pw);
            mysql = new MySqlConnection(Connect);
            mysql.Open();
        }
    }

    public bool IsDuplicatied(PcgTable table, PcgUserTableColumn column, string name)
    {
        CheckConnection();

        // Enum names are lowercased to match the schema, so a member named Name becomes name.
        var str = string.Format(StrCheckDulication, table.ToString().ToLower(), column.ToString().ToLower());

        var cmd = new MySqlCommand(str, mysql);
        cmd.Parameters.AddWithValue("pram1", name);
        // Any count above zero means the value is already taken.
        var rows = Convert.ToInt32(cmd.ExecuteScalar());

        if (rows == 0)
        {
            return false;
        }

        return true;
    }

    public bool SignUp(string name, string nickname, string password)
    {
        CheckConnection();

        var cmd = new MySqlCommand(StrSignUp, mysql);
        cmd.Parameters.AddWithValue("name", name);
        cmd.Parameters.AddWithValue("nickname", nickname);
        cmd.Parameters.AddWithValue("password", password);
        // Every new account starts with 50000 gold.
        cmd.Parameters.AddWithValue("gold_amount", 50000);

        var affectedRow = cmd.ExecuteNonQuery();

        if (affectedRow == 0)
        {
            return false;
        }


        return true;
    }
    public PcgUser SignIn(string name, string password)
    {
        PcgUser user;
        CheckConnection();

        var cmd = new MySqlCommand(StrSignIn, mysql);
        cmd.Parameters.AddWithValue("name", name);
        cmd.Parameters.AddWithValue("password", password);
        // Both name and password must match; if several rows match, only the first is used.
        var r = cmd.ExecuteReader();
        DataTable dt = new DataTable();
        dt.Load(r);

        if (dt.Rows.Count == 0)
        {
            //no match
            return null;
        }
        else
        {
            //find success
            user = new PcgUser(dt.Rows[0]);
        }

        return user;
    }

    public PcgUser GetUserInfo(int id)
    {
        PcgUser user;
        CheckConnection();

        var cmd = new MySqlCommand(StrGetUserInfo, mysql);
        cmd.Parameters.AddWithValue("id", id);

        var r = cmd.ExecuteReader();
        DataTable dt = new DataTable();
        dt.Load(r);

        if (dt.Rows.Count == 0)
        {
            //no match
            return null;
        }
        else
        {
            //find success
            user = new PcgUser(dt.Rows[0]);
        }

        return user;
    }

    public PcgUser AddCoins(int id, int amount)
    {
        PcgUser user;
        CheckConnection();

        var cmd = new MySqlCommand(StrAddCoins, mysql);
        cmd.Parameters.AddWithValue("id", id);
        cmd.Parameters.AddWithValue("amount", amount);
        // The procedure's first result row is taken as the updated user.
        var r = cmd.ExecuteReader();
        DataTable dt = new DataTable();
        dt.Load(r);

        if (dt.Rows.Count == 0)
        {
            //no match
            return null;
        }
        else
        {
            //find success
            user = new PcgUser(dt.Rows[0]);
        }

        return user;
    }

    public PcgUser SetUserInfoDefault(int id, int amount)
    {
        PcgUser user;
        CheckConnection();

        // Same shape as AddCoins but calls set_default; the server passes 50000 as the amount.
        var cmd = new MySqlCommand(StrSetDefault, mysql);
        cmd.Parameters.AddWithValue("id", id);
        cmd.Parameters.AddWithValue("amount", amount);
        var r = cmd.ExecuteReader();
        DataTable dt = new DataTable();
        dt.Load(r);

        if (dt.Rows.Count == 0)
        {
            //no match
            return null;
        }
        else
        {
            //find success
            user = new PcgUser(dt.Rows[0]);
        }

        return user;
    }
}
