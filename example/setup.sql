create table Players (Id int primary key, Name nvarchar(50), Score int, Active bit, Rating float);
insert into Players values (1, 'ann', 10, 1, 1.5);
insert into Players values (2, 'bob', 20, 0, 2.5);
insert into Players values (3, 'cid', 30, 1, 3.5);
